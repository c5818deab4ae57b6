/*
 * Wraps one SafeQCipher with a fixed built-in key; IsEncrypted checks only the "code," prefix and
 * never returns NotSure.
 */
namespace Configuration
{
    public class SafeQCryptoProvider
    {
        private readonly SafeQCipher cipher = new SafeQCipher(new byte[] {1, 2, 3, 4, 5, 6, 7, 8});

        public string Encrypt(string input)
        {
            return cipher.Encrypt(input);
        }

        public string Decrypt(string input)
        {
            return cipher.Decrypt(input);
        }

        public DetectionResult IsEncrypted(string input)
        {
            return string.IsNullOrEmpty(input) || !input.StartsWith("code,") ? DetectionResult.Negative : DetectionResult.Positive;
        }
    }
}
