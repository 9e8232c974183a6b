/*
 * Checks CipherHandler end to end on a temporary file: a model written by one handler must read
 * back unchanged through another, a missing file must throw FileNotFoundException, and a file cut
 * short must throw some other exception.
 */
using System;
using System.IO;
using System.Text;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Crypto.Model;
using Xunit;

namespace IXVEVO.Displays.Crypto.Tests
{
    public class CipherHandlerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own GUID
        /// path and no file is shared.
        /// </summary>
        private readonly string filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cr");

        public void Dispose()
        {
            // File.Delete does not throw for a file that is absent, so this also holds after the
            // missing-file test, which never creates one.
            File.Delete(filePath);
        }

        [Fact]
        public void WrittenFileIsReadBackByANewHandlerAndHidesTheCredentials()
        {
            var model = new SerializerModel
            {
                DatabaseConfig = new DatabaseConfig
                {
                    ServerAddress = "localhost",
                    PortNumber = 5432,
                    DatabaseName = "displays",
                    UserId = "serviceuser",
                    Password = "s3cret=pass"
                }
            };

            new CipherHandler().WriteConfigurationToFile(model, filePath);
            // A second handler works because the file alone is enough to read it back: the key
            // comes from the stored salt and the passphrase constant.
            var config = new CipherHandler().ReadConfigurationFromFile(filePath).DatabaseConfig;

            Assert.Equal("localhost", config.ServerAddress);
            Assert.Equal(5432, config.PortNumber);
            Assert.Equal("displays", config.DatabaseName);
            Assert.Equal("serviceuser", config.UserId);
            Assert.Equal("s3cret=pass", config.Password);
            // Plain XML would show these values as readable text once decoded as UTF-8, so their
            // absence shows the payload is encrypted.
            var fileText = Encoding.UTF8.GetString(File.ReadAllBytes(filePath));
            Assert.DoesNotContain("s3cret", fileText);
            Assert.DoesNotContain("serviceuser", fileText);
        }

        [Fact]
        public void ReadingAMissingFileThrowsFileNotFound()
        {
            Assert.Throws<FileNotFoundException>(() => new CipherHandler().ReadConfigurationFromFile(filePath));
        }

        [Fact]
        public void ReadingADamagedFileThrowsSomethingOtherThanFileNotFound()
        {
            var model = new SerializerModel { DatabaseConfig = new DatabaseConfig { Password = "p" } };
            new CipherHandler().WriteConfigurationToFile(model, filePath);
            var data = File.ReadAllBytes(filePath);
            // Cutting one byte leaves cipher text that is no longer a whole number of 16-byte AES
            // blocks, so the read fails in decryption and not in the file lookup.
            Array.Resize(ref data, data.Length - 1);
            File.WriteAllBytes(filePath, data);

            var exception = Record.Exception(() => new CipherHandler().ReadConfigurationFromFile(filePath));

            Assert.NotNull(exception);
            // The exact exception type is left open; the test only checks that it differs from the
            // missing-file case.
            Assert.IsNotType<FileNotFoundException>(exception);
        }
    }
}
