using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Norvano.VW.Plf.Web.Core
{
    public class PlfSecurityUtility
    {
        /// <summary>Encrypts the plain text using the public key and string converter method. Returns the encrypted result with corresponding Base-64 digit characters embedded in the string.</summary>
        /// <param name="plainText">Original representation of the string</param>
        /// <param name="publicKey">Public key used for encryption (shortest of string after 8 chars are used)</param>
        /// <returns>Encrypted string representation with corresponding Base-64 digit characters embedded in the string.</returns>
        public string Encrypt(string plainText, string publicKey)
        {
            string cypherText = string.Empty;

            if (string.IsNullOrEmpty(plainText) || string.IsNullOrEmpty(publicKey))
                return cypherText;

            byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(publicKey.Substring(0, 8));
            byte[] rgbIV = { 0x0A, 0x14, 0x1E, 0x28, 0x32, 0x3C, 0x46, 0x50 }; 

            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(plainText);

            // The Crypto class needs be hooked to IDisposable interface so that compiler can auto calls Dispose() method 
            using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
            {
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, cryptoProvider.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(inputByteArray, 0, inputByteArray.Length);
                        csEncrypt.FlushFinalBlock();
                        cypherText = Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }

            return cypherText;
        }

        /// <summary>Decrypts the cypher text using the public key and string converter method. Returns the decrypted result (original representation of the string) with corresponding Base-64 digit characters eliminated in the string.</summary>
        /// <param name="cypherText">Cypher representation (Encrypted string using static key)</param>
        /// <param name="publicKey">Public key used for decryption (shortest of string after 8 chars are used)</param>
        /// <returns>Plain string representation (original representation of the encrypted string) with corresponding Base-64 digit characters eliminated in the string.</returns>
        public string Decrypt(string cypherText, string publicKey)
        {
            string plainText = string.Empty;
            if (string.IsNullOrEmpty(cypherText) || string.IsNullOrEmpty(publicKey))
                return plainText;

            byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(publicKey.Substring(0, 8));
            byte[] rgbIV = { 0x0A, 0x14, 0x1E, 0x28, 0x32, 0x3C, 0x46, 0x50 };

            using (MemoryStream msStream = new MemoryStream())
            {
                // Convert binary string to character array
                byte[] cypherBytes = Convert.FromBase64String(cypherText);
                // Write character byte to memory stream
                msStream.Write(cypherBytes, 0, cypherBytes.Length);

                using (MemoryStream msDecrypt = new MemoryStream(msStream.ToArray()))
                {
                    // The Crypto class needs be hooked to IDisposable interface so that compiler can auto calls Dispose() method 
                    using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, cryptoProvider.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Read))
                        {
                            byte[] plainBytes = new byte[msStream.Length];
                            int readCount = 0, lastRead;
                            while ((lastRead = csDecrypt.Read(plainBytes, readCount, plainBytes.Length - readCount)) > 0)
                                readCount += lastRead;

                            plainText = System.Text.Encoding.UTF8.GetString(plainBytes, 0, readCount).Replace("\0", "");
                        }
                    }
                }
            }

            return plainText;
        }
    }
}
