/*
 * Turns text into DES-encrypted bytes, written as a "code,"-prefixed string of signed decimal byte
 * values, and turns that string back into text. Encrypt and Decrypt each build a fresh DES
 * instance from the stored key, so one instance serves both directions. Neither method throws on
 * bad data inside its try block: Encrypt returns an empty string and Decrypt returns a fixed error
 * message.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Configuration
{
    public class SafeQCipher
    {
        /// <summary>
        /// Key bytes handed to DES; a key of the wrong length for DES makes every call fail into
        /// the catch blocks.
        /// </summary>
        private readonly byte[] key;
        private const string initVector = "safeqvec";

        public SafeQCipher(byte[] key)
        {
            this.key = key;
        }

        public string Encrypt(string text)
        {
            try
            {
                var buffer = Encoding.UTF8.GetBytes(text);

                var DES = new DESCryptoServiceProvider { Mode = CipherMode.ECB, Key = this.key, IV = Encoding.UTF8.GetBytes(initVector) };
                var encryptedData = DES.CreateEncryptor(DES.Key, DES.IV).TransformFinalBlock(buffer, 0, buffer.Length);

                var result = "code";
                foreach (var encryptedByte in encryptedData)
                {
                    // Each byte is cast to sbyte, so 200 is written as -56; Decrypt reverses this
                    // with a cast back to byte.
                    result += "," + (sbyte)encryptedByte;
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "";
            }
        }

        public string Decrypt(string encrypted)
        {
            // This check sits outside the try, so a null argument throws instead of returning the
            // error text.
            if (!encrypted.StartsWith("code,"))
                return "Format encryption error";

            try
            {
                var front = encrypted.Substring("code,".Length);

                var items = front.Split(new string[]{","}, StringSplitOptions.None);
                var encryptedBuffer = new sbyte[items.Length];
                for (int i=0;i<items.Length;i++)
                {
                    // A value outside -128..127, or one that is not a number, throws here and ends
                    // in the error text.
                    encryptedBuffer[i] = sbyte.Parse(items[i]);
                }

                var DES = new DESCryptoServiceProvider { Mode = CipherMode.ECB, Key = this.key, IV = Encoding.UTF8.GetBytes(initVector) };
                var decryptor = DES.CreateDecryptor(DES.Key, DES.IV);

                var encryptedData = new byte[encryptedBuffer.Length];
                for (var i=0;i<encryptedBuffer.Length;i++)
                {
                    encryptedData[i] = (byte)encryptedBuffer[i];
                }
                var decryptedData = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);

                return Encoding.UTF8.GetString(decryptedData);
            }
            catch {
                return "Format encryption error";
            }
        }
    }
}
