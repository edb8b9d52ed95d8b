/*
 * Holds one SFTP transfer: the local file, server folder, host, port, user name, key path and
 * error-log location.
 */
using System;

namespace XLRaterUI.Configs
{
    public class SftpConfig
    {
        public Int32 Id { get; set; }
        public string LocalFilePath { get; set; }
        public string ServerFolderPath { get; set; }
        public string Host { get; set; }
        public string UserName { get; set; }
        public string PublicKeyPath { get; set; }
        /// <summary>
        /// Port is kept as text, so it is not parsed or range-checked here.
        /// </summary>
        public string Port { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        /// <summary>
        /// The parameter order differs from the property order: port comes before userName, so
        /// positional callers must pass host, then port, then user.
        /// </summary>
        public SftpConfig(int id, string localFilePath, string serverFolderPath, string host, string port, string userName, string publicKeyPath , string errorLog , string errorLogCellAddress)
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

        public SftpConfig() { }

        /// <summary>
        /// Starts every string empty, whereas the parameterless constructor leaves them null.
        /// </summary>
        public SftpConfig(int id)
        {
            Id= id;
            LocalFilePath = string.Empty;
            ServerFolderPath = string.Empty;
            Host = string.Empty;
            UserName = string.Empty;
            PublicKeyPath = string.Empty;
            Port = string.Empty;
            ErrorLog = string.Empty;
            ErrorLogCellAddress = string.Empty;
        }

    }
}
