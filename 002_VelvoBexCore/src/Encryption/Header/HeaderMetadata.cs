namespace VelvoBex.Core.Encryption.Header
{
    /// <summary>
    /// The key = value lines that HeaderManager writes into a file header.
    /// </summary>
    public class HeaderMetadata
    {
        public bool ValueIsNameEncrypted { get; set; }
        public string ValueEncryptMode { get; set; }
        public string ValueSoftwareVersion { get; set; }
        public string ValueHardwareVersion { get; set; }
        public string ValueFileExt { get; set; }
        public string ValueSerialNum { get; set; }
    }
}
