/*
 * Plain value holding a table area's four integer edges, with no checks on them.
 */
namespace XLRaterCore.Analytics
{
    public struct ExcelTableArea
    {
        public int Top;
        public int Left;
        public int Bottom;
        public int Right;
    }
}
