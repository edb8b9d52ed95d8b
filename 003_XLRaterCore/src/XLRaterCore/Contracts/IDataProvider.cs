/*
 * Named source of rows, each row a string-keyed dictionary of object values.
 */
using System.Collections.Generic;

namespace XLRaterCore.Contracts
{
    public interface IDataProvider
    {
        string Name { get; }
        List<Dictionary<string, object>> GetRows();
    }
}
