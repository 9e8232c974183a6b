/*
 * Holds the editable server configuration and moves it between the window, an XML application
 * config file and an encrypted database file. The constructor reads the XML file first and then
 * the encrypted file; when the encrypted file has a database section, its values replace those
 * parsed from the connection string. Saving runs the other way: the XML settings and connection
 * string are rewritten in place, the database values including the password go to the encrypted
 * file, and the configured Windows service is started or restarted. Helper methods convert between
 * the scheme-free addresses shown in the window and the full URLs stored in the XML.
 */
using ServerConfigurator.Command;
using ServerConfigurator.Properties;
using ServerConfigurator.Util;
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Crypto.Model;
using System.ServiceProcess;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;

namespace ServerConfigurator.ViewModel
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private string logPath = string.Empty;
        private string logLevel = "Verbose";
        private bool isLogEnable = false;
        private string webAddress = string.Empty;
        private bool isWebSecureCommunication;
        private string serverAddress = string.Empty;
        private bool isServerSecureCommunication;
        private string databaseServer = string.Empty;
        private int databasePort = 0;
        private string databaseUserId = string.Empty;
        private string databasePassword = string.Empty;
        private string databaseName = string.Empty;
        /// <summary>
        /// Starts true, so saving is refused until the view's password handler has seen a matching,
        /// non-blank pair.
        /// </summary>
        private bool isPasswordValidationFailed = true;
        private readonly CipherHandler cipherHandler = null;
        /// <summary>
        /// Set once in the constructor to a file in the application's base directory; BaseDirectory
        /// normally ends with a separator, so plain concatenation forms the path.
        /// </summary>
        private readonly string encryptedFilePath = string.Empty;

        public ICommand BrowseCommand { get; set; }
        public ICommand SaveCommand { get; set; }
        public ICommand StartCommand { get; set; }

        public ICommand ModifySslCommand { get; set; }

        public string LogPath
        {
            get => logPath;
            set
            {
                logPath = value;
                OnPropertyChanged(nameof(LogPath));
            }
        }

        public string LogLevel
        {
            get => logLevel;
            set
            {
                logLevel = value;
                OnPropertyChanged(nameof(LogLevel));
            }
        }

        public bool IsLogEnable
        {
            get => isLogEnable;
            set
            {
                isLogEnable = value;
                OnPropertyChanged(nameof(IsLogEnable));
            }
        }

        public string WebAddress
        {
            get => webAddress;
            set
            {
                webAddress = value;
                OnPropertyChanged(nameof(WebAddress));
            }
        }

        public bool IsWebSecureCommunication
        {
            get => isWebSecureCommunication;
            set
            {
                isWebSecureCommunication = value;
                OnPropertyChanged(nameof(IsWebSecureCommunication));
            }
        }

        public string ServerAddress
        {
            get => serverAddress;
            set
            {
                serverAddress = value;
                OnPropertyChanged(nameof(ServerAddress));
            }
        }

        public bool IsServerSecureCommunication
        {
            get => isServerSecureCommunication;
            set
            {
                isServerSecureCommunication = value;
                OnPropertyChanged(nameof(IsServerSecureCommunication));
            }
        }

        public string DatabaseServer
        {
            get => databaseServer;
            set
            {
                databaseServer = value;
                OnPropertyChanged(nameof(DatabaseServer));
            }
        }

        public int DatabasePort
        {
            get => databasePort;
            set
            {
                databasePort = value;
                OnPropertyChanged(nameof(DatabasePort));
            }
        }

        public string DatabaseUserId
        {
            get => databaseUserId;
            set
            {
                databaseUserId = value;
                OnPropertyChanged(nameof(DatabaseUserId));
            }
        }

        public string DatabasePassword
        {
            get => databasePassword;
            set
            {
                databasePassword = value;
                OnPropertyChanged(nameof(DatabasePassword));
            }
        }

        public string DatabaseName
        {
            get => databaseName;
            set
            {
                databaseName = value;
                OnPropertyChanged(nameof(DatabaseName));
            }
        }

        public bool IsPasswordValidationFailed
        {
            get => isPasswordValidationFailed;
            set
            {
                isPasswordValidationFailed = value;
                OnPropertyChanged(nameof(IsPasswordValidationFailed));
            }
        }

        public MainWindowViewModel()
        {
            try
            {
                // The commands are created before any file is read, so they exist even if loading
                // throws.
                BrowseCommand = new RelayCommand(BrowseCommandExecution);
                SaveCommand = new RelayCommand(SaveCommandExecution);
                StartCommand = new RelayCommand(StartCommandExecution);
                ModifySslCommand = new RelayCommand(ModifySslCommandExecution);
                cipherHandler = new CipherHandler();
                encryptedFilePath = AppDomain.CurrentDomain.BaseDirectory + "DatabaseConfiguration.cr";
                // Order matters: LoadEncryptedFile runs second and overwrites the database values
                // parsed from the connection string. It writes the backing fields directly and
                // raises no PropertyChanged; the window reads the values when it assigns
                // DataContext after construction.
                LoadConfigFile();
                LoadEncryptedFile();
            }
            catch(System.IO.FileNotFoundException)
            {
                // Any FileNotFoundException from loading ends the application. LoadEncryptedFile
                // catches its own missing file, so that case never reaches this handler.
                MessageBox.Show("Missing 'HPDisplayManagerService.exe.config' file from the directory", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Other failures are only shown; the window still opens with whatever values were
                // loaded before the exception.
                MessageBox.Show(ex.ToString());
            }
        }

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Commands Execution
        /// <summary>
        /// Opens the folder picker at the current log path; cancelling leaves LogPath unchanged.
        /// </summary>
        private void BrowseCommandExecution(object param)
        {
            var folderBrowser = new FolderBrowserDialog();
            folderBrowser.SelectedPath = LogPath;
            DialogResult result = folderBrowser.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                LogPath = folderBrowser.SelectedPath;
            }
        }

        private void SaveCommandExecution(object param)
        {
            try
            {
                // This flag, kept up to date by the view's password handler, is the only condition
                // checked before anything is written.
                if (!IsPasswordValidationFailed)
                {
                    // The steps run in order and stop at the first exception: a failure writing
                    // the XML leaves the encrypted file and the service untouched, while a service
                    // failure comes after both files are already saved.
                    SaveXmlConfigFile();
                    SaveEncryptedFile();
                    StartOrRestartService();
                    MessageBox.Show("Configuration Saved successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Password validation failed", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch(System.IO.FileNotFoundException)
            {
                MessageBox.Show("Missing 'HPDisplayManagerService.exe.config' file from the directory", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // StartOrRestartService sets the wait cursor and does not reset it when it throws,
                // so it is cleared here.
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Rewrites selected values in the XML config file in place and keeps everything else.
        /// Under the top-level configuration element, it takes the first child section of the
        /// application settings element and matches each setting there by its name attribute; under
        /// connection strings, it updates an attribute on the first entry.
        /// </summary>
        private void SaveXmlConfigFile()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(Constants.ConfigFileName);
            foreach (XmlElement element in xmlDoc.ChildNodes.OfType<XmlElement>())
            {
                if (element.Name == Constants.XmlConfigurationElementName)
                {
                    foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                    {
                        if (child.Name == Constants.XmlApplicationSettingsElementName)
                        {
                            foreach (XmlElement setting in child.ChildNodes[0].ChildNodes)
                            {
                                // Settings with any other name fall through the switch and keep
                                // their stored values.
                                switch (setting.Attributes.GetNamedItem(Constants.XmlNameAttribute).Value)
                                {
                                    case Constants.XmlLogPathNode:
                                        // Each setting's value is held in its first child node,
                                        // the same node LoadConfigFile reads.
                                        setting.ChildNodes[0].InnerText = LogPath;
                                        break;
                                    case Constants.XmlWebListenerInstanceNode:
                                        // Stored as a listener URL built from WebAddress and the
                                        // web secure flag, not as the address shown in the window.
                                        setting.ChildNodes[0].InnerText = GetWebListenerInstanceName();
                                        break;
                                    case Constants.XmlServerAddressNode:
                                        // Stored with its scheme prefix restored according to
                                        // IsServerSecureCommunication.
                                        setting.ChildNodes[0].InnerText = GetServerAddress();
                                        break;
                                    case Constants.XmlLogLevelNode:
                                        setting.ChildNodes[0].InnerText = logLevel;
                                        break;
                                    case Constants.XmlLogEnableNode:
                                        // bool.ToString yields "True" or "False", the exact form
                                        // LoadConfigFile compares against.
                                        setting.ChildNodes[0].InnerText = IsLogEnable.ToString();
                                        break;
                                }
                            }
                        }
                        else if (child.Name == Constants.XmlConnectionStringsElementName)
                        {
                            var setting = child.ChildNodes[0];
                            // XmlNode.Attributes is null for nodes that are not elements, such as
                            // text or comments, so such a first child is skipped.
                            if (setting.Attributes != null)
                            {
                                // The whole attribute is overwritten, so any password held in the
                                // XML connection string is dropped on save.
                                setting.Attributes.GetNamedItem(Constants.XmlConnectionStringNode).Value = GetConnectionString();
                            }
                        }
                    }
                }
            }
            // Saved back to the same path it was loaded from.
            xmlDoc.Save(Constants.ConfigFileName);
        }

        /// <summary>
        /// Restarts the service without saving, so it runs with the configuration already on disk.
        /// </summary>
        private void StartCommandExecution(object obj)
        {
            try
            {
                StartOrRestartService();
                // Reached only after the service got to Running within the timeout; otherwise the
                // exception is shown instead.
                MessageBox.Show("Server Started successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.ToString());
            }
        }

        private void ModifySslCommandExecution(object obj)
        {
            // The dialog opens only when a port was found; GetPortNumberFromServerAddress returns
            // false only when parsing threw.
            if (GetPortNumberFromServerAddress(out int portNumber))
            {
                var modifySslPortBinding = new View.ModifySslPortBinding(portNumber);
                // ShowDialog blocks until the binding dialog closes.
                modifySslPortBinding.ShowDialog();
            }
        }

        /// <summary>
        /// Finds the port in ServerAddress, which is held without its scheme. Examples:
        /// "host:8443/api" gives 8443, "host:9000" gives 9000, and "host" or "host:abc" keep
        /// Constants.DefaultSecurePort; all of these return true.
        /// </summary>
        private bool GetPortNumberFromServerAddress(out int portNumber)
        {
            portNumber = Constants.DefaultSecurePort;
            try
            {
                if (ServerAddress.Contains(':'))
                {
                    var serverAddressArray = ServerAddress.Split(':');
                    if (serverAddressArray.Length > 1)
                    {
                        // Only the text after the first colon is read, and any path after it is
                        // cut off at the first slash.
                        if (serverAddressArray[1].Contains('/'))
                        {
                            var array = serverAddressArray[1].Split('/');
                            if (array.Length > 0 && int.TryParse(array[0], out int value))
                            {
                                portNumber = value;
                            }
                        }
                        else
                        {
                            if (int.TryParse(serverAddressArray[1], out int value))
                            {
                                portNumber = value;
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Only an exception, such as a null ServerAddress, gives false; text that does not
                // parse is not treated as a failure.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the service named in settings, or stops and then starts it if it is already
        /// running, and shows a wait cursor meanwhile. ServiceController.WaitForStatus throws a
        /// timeout exception if the status is not reached in time; the callers catch it and show
        /// it.
        /// </summary>
        private static void StartOrRestartService()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            ServiceController sc = new ServiceController(Settings.Default.ServerServiceName);
            // Any status other than Running takes the plain start path.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                TimeSpan timeout = TimeSpan.FromMilliseconds(Settings.Default.ServiceTimeout);
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            else
            {
                // Count the elapsed time.
                int tickCount = Environment.TickCount;

                // Read once, so the stop wait and the start wait share one configured budget.
                TimeSpan timeout = TimeSpan.FromMilliseconds(Settings.Default.ServiceTimeout);

                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // Milliseconds spent stopping, measured from Environment.TickCount.
                tickCount = Environment.TickCount - tickCount;

                // The start wait gets what is left of the budget: with 10000 ms configured and a
                // stop that took 3000 ms, the service has 7000 ms to reach Running.
                timeout = TimeSpan.FromMilliseconds(Settings.Default.ServiceTimeout-tickCount);
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            sc.Dispose();
            Mouse.OverrideCursor = null;
        }

        #endregion

        #region Supporting Functions

        /// <summary>
        /// Walks the same elements as SaveXmlConfigFile and fills the properties through their
        /// setters, so change notifications are raised. A missing config file reaches the
        /// constructor as FileNotFoundException.
        /// </summary>
        private void LoadConfigFile()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(Constants.ConfigFileName);
            foreach (XmlElement element in xmlDoc.ChildNodes.OfType<XmlElement>())
            {
                if (element.Name == Constants.XmlConfigurationElementName)
                {
                    foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                    {
                        if (child.Name == Constants.XmlApplicationSettingsElementName)
                        {
                            foreach (XmlElement setting in child.ChildNodes[0].ChildNodes)
                            {
                                switch (setting.Attributes.GetNamedItem(Constants.XmlNameAttribute).Value)
                                {
                                    case Constants.XmlLogPathNode:
                                        LogPath = setting.ChildNodes[0].InnerText;
                                        // A blank stored path falls back to the value of the
                                        // environment variable named by
                                        // Constants.ProgramDataFolderName followed by
                                        // Constants.LogPathStructure.
                                        if (LogPath is null || LogPath.Trim().Length == 0)
                                        {
                                            LogPath = Environment.GetEnvironmentVariable(Constants.ProgramDataFolderName) + Constants.LogPathStructure;
                                        }
                                        break;
                                    case Constants.XmlLogEnableNode:
                                        // Case-sensitive match on "True", the form bool.ToString
                                        // writes; any other text, including "true", turns logging
                                        // off.
                                        if (setting.ChildNodes[0].InnerText.Equals("True"))
                                        {
                                            IsLogEnable = true;
                                        }
                                        else
                                        {
                                            IsLogEnable = false;
                                        }
                                        break;
                                    case Constants.XmlLogLevelNode:
                                        LogLevel = setting.ChildNodes[0].InnerText;
                                        break;
                                    case Constants.XmlWebListenerInstanceNode:
                                        SetWebListenerInstanceName(setting.ChildNodes[0].InnerText);
                                        break;
                                    case Constants.XmlServerAddressNode:
                                        SetServerAddress(setting.ChildNodes[0].InnerText);
                                        break;
                                }
                            }
                        }
                        else if (child.Name == Constants.XmlConnectionStringsElementName)
                        {
                            var setting = child.ChildNodes[0];
                            if (setting.Attributes != null)
                            {
                                var attribute = setting.Attributes.GetNamedItem(Constants.XmlConnectionStringNode);
                                // A password may also come from here, but LoadEncryptedFile runs
                                // later and overrides all five database values when its file holds
                                // a database section.
                                SetConnectionString(attribute.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses GetWebListenerInstanceName. A leading ws or wss scheme becomes http or https,
        /// and the handler suffix is removed. The secure flag is only ever set here, never cleared.
        /// </summary>
        private void SetWebListenerInstanceName(string name)
        {
            if (name.StartsWith(Constants.WebSocketSecurePrefix))
            {
                IsWebSecureCommunication = true;
                // Substring(3) and Substring(2) drop the first three or two characters, swapping
                // the socket scheme for the http one while keeping the rest of the address.
                name = Constants.HttpSecurePrefix + name.Substring(3);
            }
            else if (name.StartsWith(Constants.WebSocketPrefix))
            {
                name = Constants.HttpPrefix + name.Substring(2);
            }

            // Replace removes the tail wherever it occurs, not only at the end.
            name = name.Replace(Constants.WebSocketTailWithSlash, string.Empty);
            WebAddress = name;
        }

        /// <summary>
        /// Strips the http or https scheme so the window shows a bare host and port;
        /// GetServerAddress adds the scheme back from the flag. As with the web address, the secure
        /// flag is only ever set here, never cleared.
        /// </summary>
        private void SetServerAddress(string name)
        {
            if (name.StartsWith(Constants.HttpSecurePrefix))
            {
                IsServerSecureCommunication = true;
                // Replace removes every occurrence of the prefix with slash, not only the leading
                // one.
                name = name.Replace(Constants.HttpSecurePrefixWithSlash, string.Empty);
            }
            else if (name.StartsWith(Constants.HttpPrefix))
            {
                name = name.Replace(Constants.HttpPrefixWithSlash, string.Empty);
            }

            ServerAddress = name;
        }

        /// <summary>
        /// Reads semicolon-separated key=value pairs. Keys must match exactly in lowercase, and any
        /// other key is ignored. A pair is split at its first '=', so a value may hold '='. A
        /// non-numeric port throws FormatException.
        /// </summary>
        private void SetConnectionString(string connectionString)
        {
            // Example: "server=db;port=5432;password=a=b" sets DatabaseServer to "db",
            // DatabasePort to 5432 and DatabasePassword to "a=b"; an empty segment left by a
            // trailing ';' matches no key.
            var keyValues = connectionString.Split(';');
            foreach (var keyValue in keyValues)
            {
                var array = keyValue.Split(new[] { '=' }, 2);
                switch (array[0])
                {
                    case "server":
                        DatabaseServer = array[1];
                        break;
                    case "port":
                        DatabasePort = Convert.ToInt32(array[1]);
                        break;
                    case "database":
                        DatabaseName = array[1];
                        break;
                    case "userid":
                        DatabaseUserId = array[1];
                        break;
                    case "password":
                        DatabasePassword = array[1];
                        break;
                }
            }
        }

        /// <summary>
        /// The scheme comes from IsWebSecureCommunication, not from any scheme typed into
        /// WebAddress; the host part and Constants.WebSocketTailWithSlash follow it.
        /// </summary>
        private string GetWebListenerInstanceName()
        {
            var webAddress = WebAddress;
            var webListener = IsWebSecureCommunication ? Constants.WebSocketSecurePrefixWithSlash : Constants.WebSocketPrefixWithSlash;
            // Only a leading http or https prefix with slash is stripped; any other address is
            // used as typed.
            if (WebAddress.StartsWith(Constants.HttpSecurePrefixWithSlash))
            {
                webAddress = WebAddress.Replace(Constants.HttpSecurePrefixWithSlash, string.Empty);
            }
            else if (WebAddress.StartsWith(Constants.HttpPrefixWithSlash))
            {
                webAddress = WebAddress.Replace(Constants.HttpPrefixWithSlash, string.Empty);
            }

            // Drops a single trailing slash, so "host:9000/" and "host:9000" give the same result.
            if (webAddress[webAddress.Length - 1] == '/')
            {
                webAddress = webAddress.Remove(webAddress.Length - 1, 1);
            }

            return webListener + webAddress + Constants.WebSocketTailWithSlash;
        }

        private string GetServerAddress()
        {
            // The prefix is chosen by the flag alone; ServerAddress is expected to carry no
            // scheme, which is how SetServerAddress leaves it.
            return IsServerSecureCommunication ? Constants.HttpSecurePrefixWithSlash + ServerAddress : Constants.HttpPrefixWithSlash + ServerAddress;
        }

        private string GetConnectionString()
        {
            // Uses the same lowercase keys that SetConnectionString reads. The password is kept
            // only in the encrypted file. Example: "server=db;port=5432;database=app;userid=u".
            return $"server={DatabaseServer};" +
                $"port={DatabasePort};" +
                $"database={databaseName};" +
                $"userid={DatabaseUserId}";
        }

        /// <summary>
        /// Reads the database section through CipherHandler; other failures are shown but do not
        /// stop the window from opening.
        /// </summary>
        private void LoadEncryptedFile()
        {
            try
            {
                var serializerModel = cipherHandler.ReadConfigurationFromFile(encryptedFilePath);
                SetModelFromEncryptedData(serializerModel);
            }
            catch(System.IO.FileNotFoundException)
            {
                //The encrypted configuration file may not exist yet; it is written when the configuration is saved.
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void SetModelFromEncryptedData(SerializerModel serializerModel)
        {
            // A missing model or database section leaves the values from the XML file in place.
            if (serializerModel?.DatabaseConfig != null)
            {
                // Assigns fields rather than properties, so no change notifications are raised;
                // this runs inside the constructor, before the view binds.
                databaseServer = serializerModel.DatabaseConfig.ServerAddress;
                databasePort = serializerModel.DatabaseConfig.PortNumber;
                databaseName = serializerModel.DatabaseConfig.DatabaseName;
                databaseUserId = serializerModel.DatabaseConfig.UserId;
                databasePassword = serializerModel.DatabaseConfig.Password;
            }
        }

        /// <summary>
        /// Stores the four values of the connection string and the password, at the path fixed in
        /// the constructor.
        /// </summary>
        private void SaveEncryptedFile()
        {
            var databaseConfig = new DatabaseConfig
            {
                DatabaseName = databaseName,
                Password = databasePassword,
                PortNumber = databasePort,
                ServerAddress = databaseServer,
                UserId = databaseUserId
            };

            var model = new SerializerModel
            {
                DatabaseConfig = databaseConfig
            };

            cipherHandler.WriteConfigurationToFile(model, encryptedFilePath);
        }

        /// <summary>
        /// Called by every property setter; bindings refresh only the property whose name is
        /// passed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
