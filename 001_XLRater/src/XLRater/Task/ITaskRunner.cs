/*
 * Declares a COM-visible contract that runs a named task with an XLRater file name.
 */
using System.Runtime.InteropServices;

namespace XLRater.Tasks
{
    [ComVisible(true)]
    public interface ITaskRunner
    {
        void RunTask(string taskName, string XLRaterFileName);
    }
}
