/*
 * Runs text cleaning in a Python script. The request is serialized to JSON and passed to
 * cleaning_runner.py through the injected IPythonRunner, and the script's JSON output is parsed
 * back into a CleaningResult.
 */
using System;
using Newtonsoft.Json;
using XLRaterContracts.Models.Cleaning;
using XLRater.ML.Helpers;
using XLRaterCore.Python;

namespace XLRater.ML.Executors
{
    public sealed class CleaningExecutor
    {
        private readonly IPythonRunner _python;

        public CleaningExecutor(IPythonRunner python)
        {
            _python = python ?? throw new ArgumentNullException(nameof(python));
        }

        public CleaningResult Execute(CleaningRequest request)
        {
            string json    = _python.Execute("cleaning_runner.py", JsonConvert.SerializeObject(request));
            CleaningResult res = JsonConvert.DeserializeObject<CleaningResult>(json);
            // Output of "null", or output that is empty, deserializes to null and is rejected here
            // instead of being returned.
            if (res == null) throw new Exception("Null result from cleaning_runner.py");
            return res;
        }
    }
}
