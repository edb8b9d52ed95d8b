/*
 * Thin entry point that turns null, empty or whitespace SQL into a failure result without touching
 * DuckDB, and passes any other statement unchanged to the shared executor.
 */
namespace XLRaterCore.Analytics
{
    public sealed class DuckDbExecutionRouter
    {
        private readonly NativeDuckDbExecutor _executor;

        public DuckDbExecutionRouter(NativeDuckDbExecutor executor)
        {
            _executor = executor ?? throw new System.ArgumentNullException(nameof(executor));
        }

        public DuckDbResult Execute(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return DuckDbResult.Failure("SQL is empty.");

            return _executor.Execute(sql);
        }

        private static bool IsNativeQuery(string sql)
        {
            return true;
        }
    }
}
