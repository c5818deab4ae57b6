/*
 * Extension methods that route strings through one shared SafeQCryptoProvider; null or empty input
 * yields an empty string without reaching the cipher.
 */
namespace Configuration
{
    public static class StringSecurityExtesions
    {
        private static readonly SafeQCryptoProvider cryptoProvider = new SafeQCryptoProvider();

        public static string Encrypt(this string input)
        {
            var result = string.Empty;
            if (!string.IsNullOrEmpty(input))
                result = cryptoProvider.Encrypt(input);

            return result;
        }

        public static string Decrypt(this string encryptedText)
        {
            var result = string.Empty;
            // This guard keeps null away from the cipher's prefix check, which would throw.
            if (!string.IsNullOrEmpty(encryptedText))
                result = cryptoProvider.Decrypt(encryptedText);

            return result;
        }

        public static bool IsEncrypted(this string probablyEncryptedText)
        {
            var result = cryptoProvider.IsEncrypted(probablyEncryptedText);
            // NotSure would count as not encrypted, though the provider never returns it.
            return result == DetectionResult.Positive;
        }
    }
}
