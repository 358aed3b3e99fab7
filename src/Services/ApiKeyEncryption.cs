using System.Security.Cryptography;
using System.Text;

namespace SpeakWise.Services
{
    /// <summary>
    /// Encrypts API keys before they are stored in the settings table (AES with a key bound to this
    /// machine and user). Keys also arrive unencrypted (SetCloudApiKey, appsettings.json), so
    /// Decrypt returns any value that Encrypt did not produce unchanged.
    /// </summary>
    public static class ApiKeyEncryption
    {
        private const string Prefix = "enc:";

        private static byte[] GetKey() =>
            SHA256.HashData(Encoding.UTF8.GetBytes("SpeakWise|" + Environment.MachineName + "|" + Environment.UserName));

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using var aes = Aes.Create();
            aes.Key = GetKey();
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Prefix + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string Decrypt(string storedText)
        {
            if (string.IsNullOrEmpty(storedText) || !storedText.StartsWith(Prefix, StringComparison.Ordinal))
                return storedText;

            try
            {
                var data = Convert.FromBase64String(storedText.Substring(Prefix.Length));
                using var aes = Aes.Create();
                aes.Key = GetKey();
                var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return storedText;
            }
        }
    }
}
