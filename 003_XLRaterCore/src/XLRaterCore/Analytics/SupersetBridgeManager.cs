using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Hands registered tables to the XL++ bridge (http://127.0.0.1:5000) whose /dashboard
    /// DashboardWindow shows. Fire-and-forget: a bridge that is not running costs nothing.
    /// </summary>
    public static class SupersetBridgeManager
    {
        public const string BridgeUrl = "http://127.0.0.1:5000";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>Sends the rows of an in-memory table (Excel range) under its name.</summary>
        public static Task RegisterTableAsync(string name, List<Dictionary<string, object>> rows)
            => PostAsync("/register/table", new { name, rows });

        /// <summary>Sends the path of a CSV or Parquet file under its table name.</summary>
        public static Task RegisterFileAsync(string name, string path, bool isParquet)
            => PostAsync("/register/file", new { name, path, format = isParquet ? "parquet" : "csv" });

        private static async Task PostAsync(string route, object body)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (await Http.PostAsync(BridgeUrl + route, content).ConfigureAwait(false)) { }
            }
            catch
            {
                // bridge not running: the table stays registered locally
            }
        }
    }
}
