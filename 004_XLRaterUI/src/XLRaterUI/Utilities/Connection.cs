using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

#pragma warning disable 1591

namespace XLRaterUI
{
    /// <summary>
    /// Every method opens its own OleDb connection and disposes it before returning.
    /// </summary>
    internal static class Connection
    {

        /// <summary>
        /// Needs the ACE OLEDB 12.0 provider. HDR=Yes takes column names from the first row. IMEX=1
        /// reads mixed-type columns as text.
        /// </summary>
        public static DataTable GetDataFromExcelFile(string fileName, string query, bool hasHeader = true)
        {
            var hdr = hasHeader ? "Yes" : "No";
            var dataTable = new DataTable();

            const string connString =
                "Provider=Microsoft.ACE.OLEDB.12.0; Data Source = {0};Extended Properties = \"Excel 12.0 Xml;HDR={1};IMEX=1\";";

            using (var conn =
                new OleDbConnection(String.Format(connString, fileName, hdr)))
            {
                conn.Open();

                using (var da = new OleDbDataAdapter(query, conn))
                {
                    da.Fill(dataTable);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// This function reads a text file and converts it to a datatable
        /// using the OleDbConnection ISAM. The file must have either a .TXT or a .CSV extension
        /// in order to be correctly parsed.
        /// </summary>
        /// <param name="fullFileName">The full path as well as the name of the file.</param>
        /// <param name="query">The query to be run along with the tablename</param>
        /// <param name="delimiter">The delimiting character. Can be a single char.</param>
        /// <param name="importAsText">True to import solely as text</param>
        /// <param name="totalColumnsToImportAsText">[importAsText==true]: Number of columns that need to be forced as text.
        /// [importAsText==false]: Set 0.</param>
        /// <param name="hasHeader">True, the first line is
        /// header and not data.</param>
        /// <returns></returns>
        public static DataTable GetDataFromTextFile(string fullFileName, string query, string delimiter, bool importAsText, int totalColumnsToImportAsText, bool hasHeader = true)
        {
            // For the text driver, Data Source is the folder and the file itself is the table,
            // e.g. "SELECT * FROM [data.csv]".
            var hdr = hasHeader ? "Yes" : "No";

            var directoryName = Path.GetDirectoryName(fullFileName);
            var dataTable = new DataTable();

            // Create a schema file here.
            WriteSchemaFile(fullFileName, delimiter, importAsText, totalColumnsToImportAsText, hasHeader);

            const string connString =
                "Provider=Microsoft.ACE.OLEDB.12.0; Data Source = {0};Extended Properties = \"text;HDR={1};IMEX=1\";";

            using (var conn =
                new OleDbConnection(String.Format(connString, directoryName, hdr)))
            {
                conn.Open();

                using (var da = new OleDbDataAdapter(query, conn))
                {
                    da.Fill(dataTable);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// This function obtains the data from an Oracle source and returns it as a datatable.
        /// </summary>
        /// <param name="dataSourceConnection">Connection string used to connect to the database.</param>
        /// <param name="query">Oracle query.</param>
        /// <returns>Oracle query result as a datatable.</returns>
        public static DataTable GetDataFromOracle(string dataSourceConnection, string query)
        {
            var dataTable = new DataTable();
            // dataSourceConnection becomes the Data Source value. The OraOLEDB provider must be
            // installed.
            const string connString =
                "Provider=OraOLEDB.Oracle; Data Source = {0};";

            using (var conn =
                new OleDbConnection(String.Format(connString, dataSourceConnection)))
            {
                conn.Open();

                using (var da = new OleDbDataAdapter(query, conn))
                {
                    da.Fill(dataTable);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Overwrites any schema.ini in the file's folder with one section for this file. For
        /// example, "C:\in\a.csv" with a blank delimiter and no BOM gives [a.csv],
        /// ColNameHeader=True, CharacterSet = ANSI, Format=CsvDelimited.
        /// </summary>
        static private void WriteSchemaFile(string fullFileName, string delimiter, bool importAsText, int totalColumnsToImportAsText, bool hasHeader)
        {
            var directory = Path.GetDirectoryName(fullFileName) ?? String.Empty;
            var fileName = Path.GetFileName(fullFileName);
            var extension = (Path.GetExtension(fullFileName) ?? String.Empty).ToLowerInvariant();
            var hdr = hasHeader ? "True" : "False";

            using (
                FileStream fs = File.Open(Path.Combine(directory, "schema.ini"), FileMode.Create, FileAccess.Write,
                    FileShare.None))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine("[" + fileName + "]");
                    sw.WriteLine("ColNameHeader=" + hdr);
                    var encoding = GetEncoding(fullFileName);
                    // A file without a BOM maps to ANSI, and UTF-8 maps to code page 65001. Every
                    // other detected encoding is written as UNICODE.
                    sw.WriteLine(encoding.Equals(Encoding.ASCII) ? "CharacterSet = ANSI" : encoding.Equals(Encoding.UTF8) ? "CharacterSet = " + Encoding.UTF8.CodePage : "CharacterSet = UNICODE");

                    // A blank delimiter falls back on the extension: txt means tab and csv means
                    // comma. Other extensions get no Format line. A null delimiter throws.
                    if (delimiter.Trim() == "")
                    {
                        if (extension.Contains("txt"))
                            sw.WriteLine("Format=TabDelimited");
                        else if (extension.Contains("csv"))
                            sw.WriteLine("Format=CsvDelimited");
                    }
                    else
                    {
                        sw.WriteLine("Format=Delimited(" + delimiter + ")");
                    }

                    // MaxScanRows = 0 makes the driver scan every row when guessing column types.
                    if (importAsText)
                    {
                        // We do this so that the scan looks at every single row within the datafile.
                        sw.WriteLine("MaxScanRows = 0");

                        // With 0, no per-column types are written, and columns with mixed values
                        // import as text.
                        if (totalColumnsToImportAsText == 0)
                        {
                            sw.WriteLine("ImportMixedTypes=Text");
                        }
                        else
                        {
                            // Forces the first N columns to text under the names F1..FN. For
                            // example, N=2 gives "Col1=F1 Char" and "Col2=F2 Char".
                            for (var i = 1; i <= totalColumnsToImportAsText; i++)
                            {
                                sw.WriteLine(String.Format("Col{0}=F{1} Char", i, i));
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Detects the byte order mark of a file and returns
        /// an appropriate encoding for the file.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Encoding GetEncoding(string filename)
        {
            // Read the BOM
            var bom = new byte[4];

            // Only a BOM decides the result. Text without one, including UTF-8, comes back as
            // ASCII. Files shorter than four bytes leave the remaining bytes at zero.
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                file.Read(bom, 0, 4);
            }
            // Analyze the BOM
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode; //UTF-16LE
            if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode; //UTF-16BE
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return Encoding.UTF32;

            return Encoding.ASCII;
        }

        /// <summary>
        /// Converts the XML into a CSV in the temp folder and queries that through the text path.
        /// For example, "C:\d\rates.xml" becomes "&lt;temp&gt;\rates.csv", with a default query of
        /// "SELECT * FROM [rates.csv]".
        /// </summary>
        public static DataTable GetDataFromXmlFile(string dataSource, string query = "")
        {
            var xml = File.ReadAllText(dataSource);

            // Get the Filename and extension. Need them to create the 
            // temp file and to replace the from table in the query.
            var filename = Path.GetFileName(dataSource);
            var extension = Path.GetExtension(dataSource);

            var newFileName = filename.Replace(extension, ".csv");

            var tempFileName = Path.Combine(Path.GetTempPath(), newFileName);

            if (String.IsNullOrWhiteSpace(query))
            {
                query = "SELECT * FROM [" + newFileName + "]";
            }

            // Lets callers keep the original name in the query: "[rates.xml]" is rewritten to
            // "[rates.csv]".
            query = query.Replace(filename, newFileName);

            // Parse the file to a datatable.
            ParseXmlToDataTable(xml).ToCsv(tempFileName);

            return GetDataFromTextFile(tempFileName, query, ",", false, 0, true);
        }

        private static DataTable ParseXmlToDataTable(string xml)
        {
            try
            {
                var dataSet = new DataSet();
                // With no XmlResolver, external resources referenced by the document are not
                // fetched.
                dataSet.ReadXml(new XmlTextReader(new StringReader(xml)) { XmlResolver = null });

                // Only the first table that DataSet infers is returned. Other tables, such as ones
                // from nested elements, are dropped.
                return dataSet.Tables[0];
            }
            catch (Exception ex)
            {
                var msg = "Error in parsing XML " + "\r" + ex.Message;
                // Any parsing failure surfaces as a plain Exception whose message starts with
                // "Error in parsing XML".
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Returns null on any failure, or if the schema table is null.
        /// </summary>
        public static string[] GetExcelSheetNames(string excelFile)
        {
            OleDbConnection objConn = null;
            DataTable dtSheet = null;

            try
            {
                // Connection String for the given excel file.
                const string xConn = "Provider=Microsoft.ACE.OLEDB.12.0; Data Source = {0};" +
                                     "Extended Properties = \"Excel 12.0 Xml;\";";
                var connString = String.Format(xConn, excelFile);

                // Create connection object by using the preceding connection string.
                objConn = new OleDbConnection(connString);

                // Open connection with the database.
                objConn.Open();

                // Get the data table containg the schema.
                dtSheet = objConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                if (dtSheet == null) return null;

                // Add the sheet name to the string array.
                var sheetNames = new string[dtSheet.Rows.Count];
                var i = 0;
                foreach (DataRow row in dtSheet.Rows)
                {
                    // Skips names containing "filterdatabase", in any case. The array is sized for
                    // all rows and then trimmed to the names kept.
                    if (row["TABLE_NAME"].ToString().ToLower().Contains("filterdatabase")) continue;
                    sheetNames[i] = row["TABLE_NAME"].ToString();
                    i++;
                }

                Array.Resize(ref sheetNames, i);

                return sheetNames;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Clean up.
                if (objConn != null)
                {
                    objConn.Close();
                    objConn.Dispose();
                }
                if (dtSheet != null)
                {
                    dtSheet.Dispose();
                }
            }
        }

        public static DataTable GetDataFromAccess(string dataSource, string query)
        {
            var dataTable = new DataTable();
            var sqLstr = "Provider=Microsoft.ACE.OLEDB.12.0; Data Source = {0};";
            var connString = String.Format(sqLstr, dataSource);

            using (var conn =
                new OleDbConnection(connString))
            {
                conn.Open();

                using (var da = new OleDbDataAdapter(query, conn))
                {
                    da.Fill(dataTable);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// With no restrictions, every table type the provider reports is returned. If the schema
        /// table is null, the result is an empty array.
        /// </summary>
        public static string[] GetAccessTableNames(string dataSource)
        {
            string[] tableNames = { };
            const string aceConnectionFormat = "Provider=Microsoft.ACE.OLEDB.12.0; Data Source = {0};";
            var connString = String.Format(aceConnectionFormat, dataSource);

            using (var connection = new OleDbConnection(connString))
            {
                connection.Open();
                var tables = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                if (tables != null)
                {
                    tableNames =
                        tables.AsEnumerable().Select(r => r.Field<string>("TABLE_NAME")).ToArray();
                }
            }
            return tableNames;
        }
    }
}
