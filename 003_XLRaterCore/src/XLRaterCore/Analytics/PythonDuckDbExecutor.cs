/*
 * Keeps a constructor that demands a non-null Python runner and an Execute method that always
 * throws NotImplementedException. Code using it still compiles, but any call to Execute fails at
 * run time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using XLRaterCore.Python;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Legacy stub. Use NativeDuckDbExecutor instead.
    /// </summary>
    [Obsolete("Use NativeDuckDbExecutor. This class is a legacy stub.")]
    public sealed class PythonDuckDbExecutor
    {
        private readonly IPythonRunner _python;
        public PythonDuckDbExecutor(IPythonRunner python)
        {
            _python = python ?? throw new ArgumentNullException(nameof(python));
        }

        public DuckDbResult Execute(string sql)
        {
            throw new NotImplementedException(
                "PythonDuckDbExecutor is obsolete. Use NativeDuckDbExecutor.");
        }
    }
}
