/*
 * Tests the config file load and save of MainWindowViewModel in a fresh temporary directory. That
 * directory holds a copy of the config file from the test output folder and is made the current
 * directory, so the bare file name used by the tests resolves to the copy. LoadConfigFile fills
 * the view model's properties. Save then sets the two fields the save steps need and runs them
 * through reflection. Results are checked by reading the saved XML and decrypting the encrypted
 * file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Crypto.Model;
using ServerConfigurator.ViewModel;
using Xunit;

namespace ServerConfigurator.Tests
{
    /// <summary>
    /// Runs the view model's config file load and save on a copy of the stand-in config file. The
    /// constructor shows WPF message boxes, which can't load here, so it is skipped and the
    /// private steps are called as the constructor and Save call them.
    /// </summary>
    public class MainWindowViewModelTests : IDisposable
    {
        private const string ConfigFileName = "HPDisplayManagerService.exe.config";
        /// <summary>
        /// Kept so that Dispose can restore the process-wide current directory.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public MainWindowViewModelTests()
        {
            Directory.CreateDirectory(directory);
            File.Copy(Path.Combine(AppContext.BaseDirectory, ConfigFileName), Path.Combine(directory, ConfigFileName));
            // Set after the copy so that ConfigFileName, used without a path below, points at the
            // copy.
            Directory.SetCurrentDirectory(directory);
        }

        public void Dispose()
        {
            // Restored before the delete, so the directory being removed is no longer the current
            // one.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(directory, true);
        }

        [Fact]
        public void SaveWritesBackTheLoadedSettingsAndKeepsThePasswordOnlyInTheEncryptedFile()
        {
            // The listener address in the copy is changed before loading, so the assertions can
            // tell values read from the file from any others; the ws scheme is expected back as
            // http in WebAddress.
            File.WriteAllText(ConfigFileName, File.ReadAllText(ConfigFileName).Replace("ws://localhost:8080", "ws://news.example:8080"));
            var viewModel = LoadConfigFile();

            Assert.Equal("http://news.example:8080", viewModel.WebAddress);
            Assert.Equal("localhost:8443", viewModel.ServerAddress);
            Assert.True(viewModel.IsServerSecureCommunication);
            Assert.Equal("changeme", viewModel.DatabasePassword);

            var savedConfig = Save(viewModel);

            Assert.Equal("changeme", savedConfig.Password);
            Assert.Equal("ws://news.example:8080/hpdm.ashx", ReadSetting("WebListenerInstanceName"));
            // IsServerSecureCommunication was loaded as true, so the saved server address is
            // expected with https in front of the loaded host and port.
            Assert.Equal("https://localhost:8443", ReadSetting("ServerAddress"));
            Assert.Equal("True", ReadSetting("EnableLogging"));
            var connectionString = ReadConfig().SelectSingleNode("//connectionStrings/add/@connectionString").Value;
            // The connection string has no password; the password is expected only in the
            // encrypted file, as savedConfig showed.
            Assert.Equal("server=localhost;port=5432;database=displays;userid=serviceuser", connectionString);
        }

        [Fact]
        public void SaveAddsTheWebSocketSchemeToAWebAddressWithoutOne()
        {
            var viewModel = LoadConfigFile();
            viewModel.WebAddress = "news.example:8080/";

            var savedConfig = Save(viewModel);

            Assert.Equal("changeme", savedConfig.Password);
            Assert.Equal("ws://news.example:8080/hpdm.ashx", ReadSetting("WebListenerInstanceName"));
        }

        private static MainWindowViewModel LoadConfigFile()
        {
            // The object has every field at its default. Only what LoadConfigFile sets is present,
            // which is why Save fills the two fields the save steps read.
            var viewModel = (MainWindowViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainWindowViewModel));
            Invoke(viewModel, "LoadConfigFile");
            return viewModel;
        }

        /// <summary>
        /// Writes the config file, then the encrypted file, as Save does, and reads the encrypted
        /// file back.
        /// </summary>
        private DatabaseConfig Save(MainWindowViewModel viewModel)
        {
            var encryptedFilePath = Path.Combine(directory, "DatabaseConfiguration.cr");
            SetField(viewModel, "cipherHandler", new CipherHandler());
            SetField(viewModel, "encryptedFilePath", encryptedFilePath);
            Invoke(viewModel, "SaveXmlConfigFile");
            Invoke(viewModel, "SaveEncryptedFile");
            // A separate handler reads the result, so the check does not depend on the view
            // model's own instance.
            return new CipherHandler().ReadConfigurationFromFile(encryptedFilePath).DatabaseConfig;
        }

        private static void Invoke(MainWindowViewModel viewModel, string methodName)
        {
            // With DoNotWrapExceptions, a failure inside the private method surfaces as its own
            // exception rather than a TargetInvocationException. A wrong method name makes
            // GetMethod return null, and the call then throws.
            typeof(MainWindowViewModel).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(viewModel, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private static void SetField(MainWindowViewModel viewModel, string fieldName, object value)
        {
            typeof(MainWindowViewModel).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(viewModel, value);
        }

        private static XmlDocument ReadConfig()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(ConfigFileName);
            return xmlDoc;
        }

        private static string ReadSetting(string name)
        {
            // This selects the value element of the first setting whose name attribute matches; if
            // there is no such setting the node is null and InnerText throws.
            return ReadConfig().SelectSingleNode($"//setting[@name='{name}']/value").InnerText;
        }
    }
}
