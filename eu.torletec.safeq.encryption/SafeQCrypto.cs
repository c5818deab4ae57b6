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
                String code = text;
                Byte[] b = System.Text.Encoding.UTF8.GetBytes(code);

                // This is our encryption method
                System.Security.Cryptography.DESCryptoServiceProvider r = new System.Security.Cryptography.DESCryptoServiceProvider();
                r.Mode = System.Security.Cryptography.CipherMode.ECB;

                //and the vector, key
                r.Key = m_key;

                r.IV = System.Text.Encoding.UTF8.GetBytes(initVector);
                System.Security.Cryptography.ICryptoTransform trans = r.CreateEncryptor(r.Key, r.IV);
                Byte[] otp = trans.TransformFinalBlock(b, 0, b.Length);
                string hax = "code";
                for (int i = 0; i < otp.Length; i++)
                {
                    hax += ",";
                    hax += ((sbyte)otp[i]).ToString();
                }

                return hax;
            }
            catch (Exception l)
            {
                Console.WriteLine(l.ToString());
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
                    String hax = encrypted.Substring("code,".Length);
                    string[] pts = hax.Split(',');
                    sbyte[] ptsb = new sbyte[pts.Length];
                    for (int i = 0; i < pts.Length; i++)
                    {
                        ptsb[i] = sbyte.Parse(pts[i]);
                    }
                    System.Security.Cryptography.DESCryptoServiceProvider r = new System.Security.Cryptography.DESCryptoServiceProvider();
                    r.Mode = System.Security.Cryptography.CipherMode.ECB;

                    //and the vector, key
                    r.Key = m_key;

                    r.IV = System.Text.Encoding.UTF8.GetBytes(initVector);

                    System.Security.Cryptography.ICryptoTransform c = r.CreateDecryptor(r.Key, r.IV);
                    byte[] pts2 = new byte[ptsb.Length];
                    for (int i = 0; i < ptsb.Length; i++)
                    {
                        pts2[i] = (byte)ptsb[i];
                    }
                    byte[] ptsb2 = c.TransformFinalBlock(pts2, 0, pts2.Length);
                    string str = System.Text.Encoding.UTF8.GetString(ptsb2);
                    return str;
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
