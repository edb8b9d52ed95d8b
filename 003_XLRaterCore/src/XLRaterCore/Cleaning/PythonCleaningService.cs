/*
 * Runs column cleaning actions through an external Python script. Execute keeps only selected
 * actions whose effective strategy the router classifies as Python. It serializes them with the
 * rows, profile and mode into JSON, passes that to imputer.py through the runner and deserializes
 * the reply into a CleaningResult. When no action qualifies, it returns an ok result with empty
 * data and does not run the script. Blank output, a null deserialization or any exception yield a
 * result with status error.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using XLRaterContracts.Models.Cleaning;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Python;
using XLRaterCore.Recommendations;

namespace XLRaterCore.Cleaning
{
    public sealed class PythonCleaningService
    {
        private readonly IPythonRunner _runner;

        public PythonCleaningService(IPythonRunner runner)
        {
            _runner = runner ?? throw new ArgumentNullException("runner");
        }

        public CleaningResult Execute(List<Dictionary<string, object>> rows, List<ColumnCleaningRecommendation> actions, DataProfileResult profile, CleaningMode mode)
        {
            // HasValue is checked here, and BuildPayload depends on it when it later reads
            // EffectiveStrategy.Value without a check.
            List<ColumnCleaningRecommendation> pythonActions = (from a in actions
                where a.IsSelected && a.EffectiveStrategy.HasValue && CleaningStrategyRouter.IsPythonStrategy(a.EffectiveStrategy.Value)
                select a).ToList();
            if (pythonActions.Count == 0)
            {
                return Empty();
            }
            try
            {
                string json = JsonConvert.SerializeObject(BuildPayload(rows, pythonActions, profile, mode));
                // The runner receives the script name and the JSON payload; its raw text reply
                // must be JSON matching CleaningResult.
                string raw = _runner.Execute("imputer.py", json);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return Error("imputer.py returned no output.");
                }
                CleaningResult result = JsonConvert.DeserializeObject<CleaningResult>(raw);
                if (result == null)
                {
                    return Error("Failed to deserialise imputer.py output.");
                }
                // The deserialized result is returned as-is, including whatever status the script
                // reported.
                return result;
            }
            catch (Exception ex)
            {
                // Serialization, runner and parse exceptions all end here; Traceback holds the
                // full exception text including the stack trace.
                return new CleaningResult
                {
                    Status = "error",
                    Error = ex.Message,
                    Traceback = ex.ToString()
                };
            }
        }

        /// <summary>
        /// The JSON keys are mode (enum name lowercased), profile, imputations and rows; rows are
        /// sent whole, not only the affected columns.
        /// </summary>
        private static object BuildPayload(List<Dictionary<string, object>> rows, List<ColumnCleaningRecommendation> actions, DataProfileResult profile, CleaningMode mode)
        {
            return new
            {
                mode = mode.ToString().ToLowerInvariant(),
                profile = profile,
                imputations = from a in actions
                    select new
                    {
                        // Each imputation carries the column, the strategy's enum name and
                        // ConstantValue as replacement_value.
                        column = a.ColumnName,
                        strategy = a.EffectiveStrategy.Value.ToString(),
                        replacement_value = a.ConstantValue
                    },
                rows = rows
            };
        }

        private static CleaningResult Error(string msg)
        {
            return new CleaningResult
            {
                Status = "error",
                Error = msg
            };
        }

        /// <summary>
        /// Status ok with empty column and row lists lets callers treat "nothing to clean" as
        /// success without null checks.
        /// </summary>
        private static CleaningResult Empty()
        {
            return new CleaningResult
            {
                Status = "ok",
                CleanedData = new CleanedData
                {
                    Columns = new List<string>(),
                    Rows = new List<List<object>>()
                }
            };
        }
    }
}
