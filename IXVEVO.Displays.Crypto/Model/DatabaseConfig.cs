namespace IXVEVO.Displays.Crypto.Model
{
    /// <summary>
    /// The database values that the service's connection string is built from.
    /// </summary>
    public class DatabaseConfig
    {
        public string ServerAddress { get; set; }

        public int PortNumber { get; set; }

        public string DatabaseName { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }
    }
}
