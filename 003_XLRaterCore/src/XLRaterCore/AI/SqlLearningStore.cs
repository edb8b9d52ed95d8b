using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using XLRaterContracts.Models.Sql;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Question/SQL pairs kept as learned examples for the offline SQL prompt.
    /// File: %TEMP%\XLPlusPlus\sql_learning.json (newest first), like the pivot stores.
    /// </summary>
    public static class SqlLearningStore
    {
        private static readonly string FilePath = Path.Combine(
            Path.GetTempPath(), "XLPlusPlus", "sql_learning.json");

        /// <summary>The newest <paramref name="count"/> examples that have both a question and SQL.</summary>
        public static List<SavedQuery> LoadExamples(int count)
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<SavedQuery>();
                var all = JsonConvert.DeserializeObject<List<SavedQuery>>(File.ReadAllText(FilePath))
                          ?? new List<SavedQuery>();
                return all.Where(q => !string.IsNullOrWhiteSpace(q.Question) && !string.IsNullOrWhiteSpace(q.Sql))
                          .Take(count).ToList();
            }
            catch { return new List<SavedQuery>(); }
        }
    }
}
