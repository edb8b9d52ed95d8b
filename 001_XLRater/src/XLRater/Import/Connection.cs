/*
 * Loads tabular data into a DataTable from Excel workbooks, delimited text files, XML files,
 * Access databases, Oracle through OLE DB, and Postgres through Npgsql. Each loader opens one
 * connection for one query and disposes of it before returning the filled table. Text import first
 * writes a schema.ini next to the file, then queries the file's folder as a database. XML import
 * turns the first parsed table into a CSV in the temp folder and then goes through the text import
 * path. DatabaseImportConfig holds the settings for one import and decodes its database field
 * either as a JSON parameter list or as a plain file type name.
 */
#pragma warning disable SA1649 // File name must match first type name

namespace XLRater.Import
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.IO;
    using System.Text;
    using System.Xml;
    using Common;
    using Newtonsoft.Json;
    using Npgsql;
    using XLRaterUI;

    internal class Connection
    {
        public static DataTable GetDataFromExcelFile(string fileName, string query, bool hasHeader = true)
        {
            // HDR tells the OLE DB driver whether the first row holds column names, and IMEX=1
            // makes it read mixed-type columns as text.
            var strHdr = hasHeader ? "Yes" : "No";
            var dataTable = new DataTable();

            using (var con = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;" +
                                                 "Data Source=" + fileName +
                                                 @";Extended Properties=""Excel 12.0 Xml;HDR=" + strHdr + ";IMEX=1\";"))
            {
                con.Open();

                using (var cmd = new OleDbCommand(query, con))
                {
                    using (var oleDbDataReader = cmd.ExecuteReader())
                    {
                        // Load takes its columns from the reader's schema and copies every
                        // returned row into the table.
                        dataTable.Load(oleDbDataReader);
                    }
                }
            }

            return dataTable;
        }

        public static DataTable GetDataFromTextFile(string fullFileName, string query,
            string delimiter,
            bool importAsText,
            int totalColumnsToImportAsText,
            bool hasHeader = true)
        {
            var strHdr = hasHeader ? "Yes" : "No";
            // For text files the connection's Data Source is the folder, and the query names the
            // file itself as the table.
            var dir = Path.GetDirectoryName(fullFileName);
            var dataTable = new DataTable();

            // The schema.ini file must exist before the query runs, because the text driver reads
            // it for the queried file; any schema.ini already in that folder is replaced.
            WriteSchemaFile(fullFileName, delimiter, importAsText, totalColumnsToImportAsText, hasHeader);

            using (var con = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0; " +
                                                 "Data Source = " + dir +
                                                 ";Extended Properties = \"text;HDR=" + strHdr + ";IMEX=1\";"))
            {
                con.Open();

                using (var adapter = new OleDbDataAdapter(query, con))
                {
                    adapter.Fill(dataTable);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Writes one section named after the file. For example, data.csv with delimiter ";", a
        /// header row, importAsText set and 2 text columns gives [data.csv], ColNameHeader=True,
        /// Format=Delimited(;), MaxScanRows = 0, Col1=F1 Char and Col2=F2 Char.
        /// </summary>
        private static void WriteSchemaFile(string fullFileName, string delimiter, bool importAsText, int totalColumnsToImportAsText, bool hasHeader)
        {
            var directory = Path.GetDirectoryName(fullFileName);
            // GetDirectoryName returns null for a root path, so an empty string keeps Path.Combine
            // from failing.
            directory = directory ?? string.Empty;

            var fileName = Path.GetFileName(fullFileName);
            var extension = Path.GetExtension(fullFileName);
            // The extension is lowercased so the txt and csv checks below ignore case.
            extension = (extension ?? string.Empty).ToLowerInvariant();

            var columnHeader = hasHeader ? "True" : "False";

            var filestream = File.Open(Path.Combine(directory, "schema.ini"), FileMode.Create, FileAccess.Write, FileShare.None);
            using (var streamWriter = new StreamWriter(filestream))
            {
                streamWriter.WriteLine("[" + fileName + "]");
                streamWriter.WriteLine("ColNameHeader=" + columnHeader);
                
                // With a blank delimiter the format comes from the extension; when the extension
                // contains neither txt nor csv, no Format line is written and the driver's default
                // applies.
                if (delimiter.Trim() == string.Empty)
                {
                    if (extension.Contains("txt"))
                    {
                        streamWriter.WriteLine("Format=TabDelimited");
                    }
                    else if (extension.Contains("csv"))
                    {
                        streamWriter.WriteLine("Format=CsvDelimited");
                    }
                }
                else
                {
                    streamWriter.WriteLine("Format=Delimited(" + delimiter + ")");
                }

                if (importAsText)
                {
                    // A value of 0 makes the driver scan all rows instead of a sample when it
                    // guesses column types.
                    streamWriter.WriteLine("MaxScanRows = 0");
                    
                    // Zero means every mixed column is read as text; otherwise only the first N
                    // columns, named F1 to FN, are declared Char, and the driver still guesses the
                    // types of the rest.
                    if (totalColumnsToImportAsText == 0)
                    {
                        streamWriter.WriteLine("ImportMixedTypes=Text");
                    }
                    else
                    {
                        for (var ii = 1; ii <= totalColumnsToImportAsText; ii++)
                        {
                            streamWriter.WriteLine($"Col{ii}=F{ii} Char");
                        }
                    }
                }
            }
        }
        
        #region Encoding

        /// <summary>
        /// Reads the first four bytes and compares them with byte-order marks in the order shown,
        /// returning the first match. A file with no recognised mark falls back to ASCII.
        /// </summary>
        public static Encoding GetEncoding(string filename)
        {
            var bom = new byte[4];
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // If the file is shorter than four bytes, the bytes that were not read stay zero.
                file.Read(bom, 0, 4);
            }

            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76)
            {
                return Encoding.UTF7;
            }

            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
            {
                return Encoding.UTF8;
            }

            if (bom[0] == 0xff && bom[1] == 0xfe)
            {
                return Encoding.Unicode; // UTF-16LE = Little-Endian = Intel Low
            }

            if (bom[0] == 0xfe && bom[1] == 0xff)
            {
                return Encoding.BigEndianUnicode; // UTF-16BE
            }

            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff)
            {
                return Encoding.UTF32;
            }

            return Encoding.ASCII;
        }

        #endregion Encoding
        
        public static DataTable GetDataFromOracle(string dataSourceConnection, string query)
        {
            var dataTable = new DataTable();

            using (var con = new OleDbConnection("Provider=OraOLEDB.Oracle; Data Source = " + dataSourceConnection + ";"))
            {
                con.Open();
                using (var adapter = new OleDbDataAdapter(query, con))
                {
                    // Fill creates the columns from the result set and appends its rows; the using
                    // blocks close the connection afterwards.
                    adapter.Fill(dataTable);
                }
            }

            return dataTable;
        }

        public static DataTable GetDataFromPostgres(string connectionString, string query)
        {
            var dataTable = new DataTable();

            // Unlike the other loaders, this one uses the caller's connection string unchanged.
            using (var con = new NpgsqlConnection(connectionString))
            {
                con.Open();
                using (var adapter = new NpgsqlDataAdapter(query, con))
                {
                    adapter.Fill(dataTable);
                }
            }

            return dataTable;
        }

        public static DataTable GetDataFromAccess(string dataSource, string query)
        {
            var dataTable = new DataTable();
            // The Access file goes through the same ACE provider as the Excel and text loaders,
            // but with no extended properties.
            using (var con = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0; Data Source = " + dataSource + ";"))
            {
                con.Open();
                using (var adapter = new OleDbDataAdapter(query, con))
                {
                    adapter.Fill(dataTable);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Example: for rates.xml with an empty query, the data is written to rates.csv in the temp
        /// folder and read with "SELECT * FROM [rates.csv]", using a comma delimiter and a header
        /// row.
        /// </summary>
        public static DataTable GetDataFromXmlFile(string dataSource, string query = "")
        {
            var xmlString = File.ReadAllText(dataSource);
            var fileNameWithExtension = Path.GetFileName(dataSource);
            var extension = Path.GetExtension(dataSource);
            var fileNameWithCsv = fileNameWithExtension.Replace(extension, ".csv");
            var csvTempFileName = Path.Combine(Path.GetTempPath(), fileNameWithCsv);

            if (string.IsNullOrWhiteSpace(query))
            {
                query = "SELECT * FROM [" + fileNameWithCsv + "]";
            }

            // Any reference to the original XML file name in the caller's query is redirected to
            // the CSV table.
            query = query.Replace(fileNameWithExtension, fileNameWithCsv);
            
            // The parsed table is written out as CSV so that it can be queried through schema.ini
            // and the OLE DB text driver like any other delimited file.
            ParseXmlToDataTable(xmlString).ToCsv(csvTempFileName);
            return GetDataFromTextFile(csvTempFileName, query, ",", false, 0, true);
        }

        /// <summary>
        /// DataSet.ReadXml infers tables from the element structure, and only the first inferred
        /// table is kept. XML that yields no table fails at Tables[0] and is reported through the
        /// catch below.
        /// </summary>
        private static DataTable ParseXmlToDataTable(string xml)
        {
            try
            {
                var xmlReader = new XmlTextReader(new StringReader(xml));
                // A null resolver stops the reader from fetching external DTDs or entities.
                xmlReader.XmlResolver = null;
                var ds = new DataSet();
                ds.ReadXml(xmlReader);
                return ds.Tables[0];
            }
            catch (Exception ex)
            {
                // Only the original message is kept, prefixed with a parsing note; the inner
                // exception is not attached.
                throw new Exception($"Error in parsing XML \r{ex.Message}");
            }
        }
    }

    /// <summary>
    /// Holds one import definition: where the data comes from, the query to run, and the sheet and
    /// log cell that receive the output.
    /// </summary>
    public class DatabaseImportConfig
    {
        public int Id { get; set; }

        public string DataBase { get; set; }

        public string Header { get; set; }

        public string Delimiter { get; set; }

        public bool ImportAsText { get; set; }

        public int TotalColumnsToImportAsText { get; set; }
        
        public string DataSource { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }

        public string Query { get; set; }

        public string OutputSheet { get; set; }

        public bool AppendData { get; set; }

        public string ErrorLog { get; set; }

        public string ErrorLogCellAddress { get; set; }

        public bool Import { get; set; }

        public DatabaseImportConfig(
            int id,
            string database,
            string dataSource,
            string userId,
            string password,
            string query,
            string outputSheet,
            string errorLog,
            string errorLogCellAddress,
            bool import = true)
        {
            this.Id = id;

            var parameters = DecodeDatabaseParameters(database);
            
            this.DataBase = parameters.FileType;
            this.Header = parameters.Header;
            this.Delimiter = parameters.Delimiter;

            this.ImportAsText = parameters.ImportAsText;
            // The constructor always sets this to 0, so all columns are treated as mixed text
            // unless a caller changes the property afterwards.
            this.TotalColumnsToImportAsText = 0;

            this.DataSource = dataSource;
            this.UserId = userId;
            this.Password = password;
            this.Query = query;

            // A "[+]" prefix on the sheet name requests appending; for example, "[+]Rates" gives
            // OutputSheet "Rates" and AppendData true.
            var appendData = outputSheet.StartsWith("[+]");

            outputSheet = appendData
                ? outputSheet.Replace("[+]", string.Empty)
                : outputSheet;

            this.OutputSheet = outputSheet;
            this.AppendData = appendData;
            
            this.ErrorLog = errorLog;
            this.ErrorLogCellAddress = errorLogCellAddress;
            this.Import = import;
        }

        /// <summary>
        /// Tries to read the text as a JSON array of parameter objects and uses only the first
        /// element. Invalid JSON, null or an empty array falls back to treating the whole text as
        /// the file type, with Header "Yes", an empty delimiter and ImportAsText false. For
        /// example, "Access" gives FileType "Access".
        /// </summary>
        private static DatabaseParameters DecodeDatabaseParameters(string text)
        {
            List<DatabaseParameters> deserializedParameters;
            try
            {
                deserializedParameters = JsonConvert.DeserializeObject<List<DatabaseParameters>>(text);
            }
            catch
            {
                deserializedParameters = null;
            }

            if (deserializedParameters != null && deserializedParameters.Count > 0)
            {
                return new DatabaseParameters
                {
                    FileType = deserializedParameters[0].FileType,
                    Header = deserializedParameters[0].Header,
                    Delimiter = deserializedParameters[0].Delimiter,
                    ImportAsText = deserializedParameters[0].ImportAsText
                };
            }

            return new DatabaseParameters
            {
                FileType = text,
                Header = "Yes",
                Delimiter = string.Empty
            };
        }
        
        /// <summary>
        /// This is the shape of each JSON element; Newtonsoft matches property names to JSON keys
        /// without regard to case by default.
        /// </summary>
        public class DatabaseParameters
        {
            public string FileType { get; set; }

            public string Header { get; set; }

            public string Delimiter { get; set; }

            public bool ImportAsText { get; set; }
        }
    }
}
