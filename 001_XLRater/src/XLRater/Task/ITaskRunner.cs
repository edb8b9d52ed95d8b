using System.Runtime.InteropServices;

namespace XLRater.Task
{
    [ComVisible(true)]
    public interface ITaskRunner
    {
        void RunTask(string taskName, string XLRaterFileName);
    }
}
