using System;
using System.Text;
using System.Security.Cryptography;

namespace eu.torletec.safeq.encryption
{    public class SafeQCipher
    {
        /// <summary>
        /// Encrypt the given text and output it in blocks (separated with ',')
        /// </summary>
        /// <param name="text">Input string text to be encrypted.</param>
        /// <returns>Encrypted output string in blocks separated with ','.</returns>
        public string Encrypt(string text)
        {
            try
            {
                Byte[] textBytes = Encoding.UTF8.GetBytes(text);

                // This is our encryption method
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Mode = CipherMode.ECB;

                //and the vector, key
                des.Key = m_key;

                des.IV = Encoding.UTF8.GetBytes(initVector);
                ICryptoTransform encryptor = des.CreateEncryptor(des.Key, des.IV);
                Byte[] encryptedBytes = encryptor.TransformFinalBlock(textBytes, 0, textBytes.Length);
                string blocks = "code";
                for (int i = 0; i < encryptedBytes.Length; i++)
                {
                    blocks += ",";
                    blocks += ((sbyte)encryptedBytes[i]).ToString();
                }

                return blocks;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                return "";
            }
        }


        /// <summary>
        /// Decrypt the given encrypted string (blocks separated with ',').
        /// </summary>
        /// <param name="encrypted">Encrypted string in blocks separated with ','.</param>
        /// <returns>Decrypted message</returns>
        public string Decrypt(string encrypted)
        {
            if (encrypted.StartsWith("code,"))
            {
                try
                {
                    String blocks = encrypted.Substring("code,".Length);
                    string[] blockTexts = blocks.Split(',');
                    sbyte[] signedBytes = new sbyte[blockTexts.Length];
                    for (int i = 0; i < blockTexts.Length; i++)
                    {
                        signedBytes[i] = sbyte.Parse(blockTexts[i]);
                    }
                    DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                    des.Mode = CipherMode.ECB;

                    //and the vector, key
                    des.Key = m_key;

                    des.IV = Encoding.UTF8.GetBytes(initVector);

                    ICryptoTransform decryptor = des.CreateDecryptor(des.Key, des.IV);
                    byte[] encryptedBytes = new byte[signedBytes.Length];
                    for (int i = 0; i < signedBytes.Length; i++)
                    {
                        encryptedBytes[i] = (byte)signedBytes[i];
                    }
                    byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                    return Encoding.UTF8.GetString(decryptedBytes);
                }
                catch
                {
                    return "Format encryption error";
                }
            }
            else
            {
                return "Format encryption error";
            }
        }

        // Create the key
        private byte[] m_key = new byte[8];
        private string initVector = "safeqvec";

        /// <summary>
        /// Initializer providing a users key.
        /// </summary>
        public SafeQCipher(byte[] key)
        {
            m_key = key;
        }
    }

}
