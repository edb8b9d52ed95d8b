/*
 * Holds one SFTP upload setting read from a worksheet row and carried through JSON.
 */
namespace XLRater.Sftp
{
    public class SftpConfig
    {
        public int Id { get; set; }
        public string LocalFilePath { get; set; }
        public string ServerFolderPath { get; set; }
        public string Host { get; set; }
        public string UserName { get; set; }
        public string PublicKeyPath { get; set; }
        /// <summary>
        /// Port is kept as text, and Upload parses it to a number, using 0 when parsing fails.
        /// </summary>
        public string Port { get; set; }
        public string ErrorLog { get; set; }
        /// <summary>
        /// A1 address of the row's error-log cell, where the upload result is written back.
        /// </summary>
        public string ErrorLogCellAddress { get; set; }

        public SftpConfig(int id, string localFilePath, string serverFolderPath, string host, string port, string userName, string publicKeyPath, string errorLog, string errorLogCellAddress)
        {
            Id = id;
            LocalFilePath = localFilePath;
            ServerFolderPath = serverFolderPath;
            Host = host;
            UserName = userName;
            PublicKeyPath = publicKeyPath;
            Port = port;
            ErrorLog = errorLog;
            ErrorLogCellAddress = errorLogCellAddress;
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing, then fills the properties
        /// through their setters.
        /// </summary>
        public SftpConfig()
        {
        }
    }
}
