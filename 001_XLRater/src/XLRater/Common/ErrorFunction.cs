/*
 * Builds a "Type.Method" label from frame 0 of the exception's stack trace, the method where it
 * was thrown.
 */
using System;
using System.Diagnostics;

namespace XLRater.Common
{
    public static class ErrorFunction
    {
        public static string GetExecutingMethodName(Exception exception)
        {
            StackTrace st = new StackTrace(exception);
            StackFrame sf = st.GetFrame(0);

            var methodInfo = sf.GetMethod();

            // With no declaring type the result still starts with a dot, as ".Name".
            return (methodInfo.DeclaringType == null ? string.Empty : methodInfo.DeclaringType.FullName) + "." + methodInfo.Name;
        }
    }
}
