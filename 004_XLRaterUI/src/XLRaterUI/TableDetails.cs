/*
 * One query builder table slot: its number, table name and column names.
 */
using System.Collections.Generic;

namespace XLRaterUI
{
    public class TableDetails
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<string> Fields { get; set; }
    }
}
