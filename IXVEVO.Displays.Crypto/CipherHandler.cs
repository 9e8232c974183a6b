using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using IXVEVO.Displays.Crypto.Model;

namespace IXVEVO.Displays.Crypto
{
    /// <summary>
    /// Writes a SerializerModel to a file as AES-encrypted XML, and reads it back. The file holds
    /// a random salt, then the IV, then the cipher text. The key is derived from the salt and a
    /// passphrase kept in this class, so a new salt and key are used on every write.
    /// </summary>
    public class CipherHandler
    {
        private const string Passphrase = "DatabaseConfiguration";
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int Iterations = 10000;
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(SerializerModel));

        #region Public Functions

        /// <summary>
        /// A missing file throws FileNotFoundException. A damaged file throws as well, mostly a
        /// CryptographicException from the padding check or an InvalidOperationException from the
        /// serializer.
        /// </summary>
        public SerializerModel ReadConfigurationFromFile(string filePath)
        {
            var data = File.ReadAllBytes(filePath);
            using (var aes = CreateAes(data.Take(SaltSize).ToArray()))
            {
                // A file too short to hold the salt and the IV throws before any decryption.
                aes.IV = data.Skip(SaltSize).Take(IvSize).ToArray();
                var plainText = aes.CreateDecryptor().TransformFinalBlock(data, SaltSize + IvSize, data.Length - SaltSize - IvSize);
                using (var stream = new MemoryStream(plainText))
                {
                    return (SerializerModel)serializer.Deserialize(stream);
                }
            }
        }

        public void WriteConfigurationToFile(SerializerModel model, string filePath)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (var aes = CreateAes(salt))
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, model);
                var plainText = stream.ToArray();
                var cipherText = aes.CreateEncryptor().TransformFinalBlock(plainText, 0, plainText.Length);
                File.WriteAllBytes(filePath, salt.Concat(aes.IV).Concat(cipherText).ToArray());
            }
        }

        #endregion

        #region Supporting Functions

        /// <summary>
        /// AES-256 in CBC mode with PKCS7 padding. The IV is random until the caller sets it.
        /// </summary>
        private static Aes CreateAes(byte[] salt)
        {
            var aes = Aes.Create();
            using (var deriveBytes = new Rfc2898DeriveBytes(Passphrase, salt, Iterations))
            {
                aes.Key = deriveBytes.GetBytes(32);
            }

            return aes;
        }

        #endregion
    }
}
