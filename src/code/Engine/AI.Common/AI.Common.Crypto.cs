using System;
using System.Security.Cryptography;
using System.Text;

namespace AI.Common.Crypto
{
    /// <summary>
    /// Hash code of a model file.
    /// </summary>
    public static class HashCode
    {
        /// <summary>
        /// The MD5 of the data as 32 lower-case hex digits.
        /// </summary>
        public static string ComputeHashCode(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(data))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }

    /// <summary>
    /// Decryption of model files (AES, CBC, PKCS7). The key is the model publisher's and is not part of
    /// this library: the program that deploys the models sets it in the environment variables
    /// AI_INFERNET_MODEL_KEY and AI_INFERNET_MODEL_IV (base64).
    /// </summary>
    public static class AES
    {
        /// <summary>
        /// Decrypts a model file.
        /// </summary>
        public static byte[] AESDecrypt(byte[] data)
        {
            string key = Environment.GetEnvironmentVariable("AI_INFERNET_MODEL_KEY");
            string iv = Environment.GetEnvironmentVariable("AI_INFERNET_MODEL_IV");
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(iv))
            {
                throw new CryptographicException("No model decryption key is set (AI_INFERNET_MODEL_KEY, AI_INFERNET_MODEL_IV).");
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(key);
                aes.IV = Convert.FromBase64String(iv);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
