namespace IXVEVO.Displays.Crypto.Model
{
    /// <summary>
    /// The root that is serialized to XML and encrypted into the configuration file.
    /// </summary>
    public class SerializerModel
    {
        public DatabaseConfig DatabaseConfig { get; set; }
    }
}
