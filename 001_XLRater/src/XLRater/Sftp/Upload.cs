/*
 * Uploads local files over SFTP with private-key login, one file per configured entry, and reports
 * each outcome in the worksheet. The JSON overload deserializes the entries, calls the per-file
 * overload for each one and writes the returned status to the cell in ErrorLogCellAddress. The
 * per-file overload turns any exception into an "Error : " message in place of "Success".
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using XLRater.Common;

namespace XLRater.Sftp
{
    public static class Upload
    {
        public static void UploadFile(string json)
        {
            List<SftpConfig> sftpConfigs = JsonConvert.DeserializeObject<List<SftpConfig>>(json);

            foreach (SftpConfig uploadRecord in sftpConfigs)
            {
                // Entries run in list order, and one failure does not stop later ones because the
                // per-file overload catches its own exceptions.
                uploadRecord.ErrorLog = UploadFile(uploadRecord.LocalFilePath, uploadRecord.ServerFolderPath, uploadRecord.Host, uploadRecord.UserName, uploadRecord.PublicKeyPath, uploadRecord.Port);
                UpdateErrorLogInExcel(uploadRecord.ErrorLogCellAddress, uploadRecord.ErrorLog);
            }
        }

        public static string UploadFile(string filePath, string serverFolderPath, string host, string userName, string publicKeyPath, string port = "22")
        {
            try
            {
                int intPort;
                // The parse result is ignored, so an empty or non-numeric port leaves intPort at
                // 0.
                Int32.TryParse(port, out intPort);

                using (var sftpClient = new Renci.SshNet.SftpClient(GetSftpConnection(host, userName, intPort, publicKeyPath)))
                {
                    sftpClient.Connect();
                    // With no server folder, the file lands in the login's starting directory.
                    if (!string.IsNullOrEmpty(serverFolderPath))
                        sftpClient.ChangeDirectory(serverFolderPath);
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                    {
                        sftpClient.BufferSize = 1024;
                        // The remote name is the local file name without its directory, so
                        // C:\data\out.csv is stored as out.csv.
                        sftpClient.UploadFile(fileStream, Path.GetFileName(filePath));
                    }
                    sftpClient.Dispose();
                }
                return "Success";
            }
            catch (Exception ex)
            {
                return "Error : " + ex.Message;
            }
        }

        private static void UpdateErrorLogInExcel(string errorLogCellAddress, string errorLog)
        {
            // The address is resolved on the sheet that holds the named range, not on the active
            // sheet.
            Range namedRange = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeSftp];
            Worksheet worksheet = namedRange.Parent;
            worksheet.Range[errorLogCellAddress].Value = errorLog;
        }

        public static Renci.SshNet.ConnectionInfo GetSftpConnection(string host, string username, int port, string publicKeyPath)
        {
            Renci.SshNet.ConnectionInfo sftpConn = new Renci.SshNet.ConnectionInfo(host,
                                                         port,
                                                         username,//e.g. user
                                                         PrivateKeyObject(username, publicKeyPath));
            return sftpConn;
        }

        private static Renci.SshNet.AuthenticationMethod[] PrivateKeyObject(string username, string publicKeyPath)
        {
            // The file at publicKeyPath is loaded as a private key; if it is missing or
            // unreadable, the exception surfaces here and the per-file overload reports it as an
            // error message.
            Renci.SshNet.PrivateKeyFile keyFile = new Renci.SshNet.PrivateKeyFile(publicKeyPath); //Path in quotes to private key e.g. C:\id_rsa
            Renci.SshNet.PrivateKeyAuthenticationMethod auth = new Renci.SshNet.PrivateKeyAuthenticationMethod(username, keyFile);

            return new Renci.SshNet.AuthenticationMethod[]
            {
                auth
            };
        }
    }
}
