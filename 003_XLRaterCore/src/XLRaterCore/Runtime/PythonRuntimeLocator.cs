/*
 * Resolves the runtime folder as an XL++ directory under Program Files, and throws when that
 * directory is missing; no other location is tried.
 */
using System;
using System.IO;

namespace XLRaterCore.Runtime
{
    public static class PythonRuntimeLocator
    {
        public static string GetRuntimeRoot()
        {
            string releaseRuntime = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "XL++");

            if (Directory.Exists(releaseRuntime)) return releaseRuntime;

            throw new Exception("Python Embed not found.\n" +
                "Expected (RELEASE): " + releaseRuntime);
        }
    }
}
