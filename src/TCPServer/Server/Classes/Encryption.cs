using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace TCPServer.Server.Classes
{
    /// <summary>
    /// The key and IV are the UTF-8 bytes of these strings. Assigning them throws unless the key is
    /// 16, 24 or 32 bytes and the IV is 16 bytes.
    /// </summary>
    class Encryption
    {
        private static string key = "YOUR_AES_KEY_16B";
        private static string initVector = "YOUR_AES_IV_16BY";
        /// <summary>
        /// Uses RijndaelManaged defaults (CBC, PKCS7). Wrong key or padding throws
        /// CryptographicException. A null cipher throws.
        /// </summary>
        public static string decrypt(byte[] cipher)
        {
            string plaintext = null;

            // Create an RijndaelManaged object 
            // with the specified key and IV. 
            using (RijndaelManaged rijAlg = (RijndaelManaged)NewRijndaelManaged())
            {
                rijAlg.Key = Encoding.UTF8.GetBytes(key);
                rijAlg.IV = Encoding.UTF8.GetBytes(initVector);

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for decryption. 
                using (MemoryStream msDecrypt = new MemoryStream(cipher))
                {
                    // StreamReader detects a BOM and otherwise decodes as UTF-8.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {

                        // Read the decrypted bytes from the decrypting stream 
                        // and place them in a string.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))

                            plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }

            return plaintext;
        }

        private static RijndaelManaged NewRijndaelManaged()
        {
            var rm = new RijndaelManaged();
            rm.Key = Encoding.UTF8.GetBytes(key);
            rm.IV = Encoding.UTF8.GetBytes(initVector);
            return rm;
        }
    }
}
