/*
 * Holds one process-wide DuckDB executor that is built lazily, on the first read of Executor, from
 * the path saved by Init. Init must run before that first read, because the factory reads _dbPath
 * only once. Dispose releases the executor only if it was ever built.
 */
using System;
using System.Threading;
using XLRaterCore.Analytics;

namespace XLRaterCore.Runtime
{
    public static class DuckDbRuntime
    {
        private static string _dbPath = null!;

        private static readonly Lazy<NativeDuckDbExecutor> _lazy =
            new(() => new NativeDuckDbExecutor(_dbPath), LazyThreadSafetyMode.ExecutionAndPublication);

        public static void Init(string dbPath)
        {
            if (_lazy.IsValueCreated)
                throw new InvalidOperationException("DuckDbRuntime.Init() must be called before first access to Executor.");
            _dbPath = dbPath;
        }

        /// <summary>First call creates the executor with the dbPath given to Init().</summary>
        public static NativeDuckDbExecutor Executor => _lazy.Value;

        public static void Dispose()
        {
            if (_lazy.IsValueCreated) _lazy.Value.Dispose();
        }
    }
}
