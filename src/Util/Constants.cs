/*
 * Holds the fixed names, messages and command pieces shared across the configurator: the config
 * file name and its XML element and attribute names, password-entry messages, URL scheme prefixes,
 * and the parts of netsh commands that add, show or remove an SSL certificate binding on a port.
 */
namespace ServerConfigurator.Util
{
    public static class Constants
    {
        internal const string ConfigFileName = "HPDisplayManagerService.exe.config";
        internal const string PasswordEmptyMessage = "Enter password and confirm password";
        internal const string PasswordAndConfirmPasswordSame = "Password and confirm password should be same";
        internal const string ValidPassword = "Password and confirm password are same";
        internal const string ProgramDataFolderName = "ProgramData";
        /// <summary>
        /// Starts with a backslash so it can be appended directly to a ProgramData folder path
        /// without adding a separator.
        /// </summary>
        internal const string LogPathStructure = "\\IXVEVO\\IXVEVO Display Manager Service";
        internal const string XmlConfigurationElementName = "configuration";
        internal const string XmlApplicationSettingsElementName = "applicationSettings";
        internal const string XmlNameAttribute = "name";
        internal const string XmlLogPathNode = "LogPath";
        internal const string XmlWebListenerInstanceNode = "WebListenerInstanceName";
        internal const string XmlLogLevelNode = "LogLevel";
        internal const string XmlLogEnableNode = "EnableLogging";
        internal const string XmlServerAddressNode = "ServerAddress";
        internal const string XmlConnectionStringsElementName = "connectionStrings";
        internal const string XmlConnectionStringNode = "connectionString";
        internal const string WebSocketPrefix = "ws";
        internal const string WebSocketSecurePrefix = "wss";
        internal const string HttpPrefix = "http";
        internal const string HttpSecurePrefix = "https";
        internal const string WebSocketTailWithSlash = "/hpdm.ashx";
        internal const string WebSocketPrefixWithSlash = "ws://";
        internal const string WebSocketSecurePrefixWithSlash = "wss://";
        internal const string HttpPrefixWithSlash = "http://";
        internal const string HttpSecurePrefixWithSlash = "https://";
        public const int DefaultSecurePort = 443;
        public const string PortBindCommandPart1 = "http add sslcert ipport=0.0.0.0:";
        public const string PortBindCommandPart2 = " certhash=";
        public const string PortBindCommandPart3 = " appid={00000000-0000-0000-0000-000000000000}";
        public const string PortBindRemoveCommand = "http delete sslcert ipport=0.0.0.0:";
        public const string BindSuccessOutput = "SSL Certificate successfully added";
        public const string NetshExeName = "netsh.exe";
        public const string ShowSslBindCommand = "http show sslcert ipport=0.0.0.0:";
        public const char LF = '\n';
        public const char CR = '\r';
        /// <summary>
        /// Label that precedes the bound certificate's thumbprint in the output of netsh http show
        /// sslcert.
        /// </summary>
        public const string CertificateHashKey = "Certificate Hash";

    }
}
