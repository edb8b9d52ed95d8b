/*
 * Locates the embedded Python interpreter and the scripts folder by searching the application base
 * directory and then each parent directory in turn, so the nearest match wins.
 */
using System;
using System.IO;

namespace XLRater.ML {
    public static class PythonLocator {
        public static string FindPythonExe() {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Stops after the filesystem root, whose Parent is null; the first ancestor holding
            // the file is returned.
            while (dir != null) {
                var candidate = Path.Combine(dir.FullName, "python-embed", "python.exe");
                if (File.Exists(candidate)) return candidate;
                dir = dir.Parent;
            }
            throw new DirectoryNotFoundException("python-embed/python.exe not found.");
        }

        public static string FindScriptsDir() {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null) {
                var candidate = Path.Combine(dir.FullName, "python-scripts");
                if (Directory.Exists(candidate)) return candidate;
                dir = dir.Parent;
            }
            throw new DirectoryNotFoundException("python-scripts/ not found.");
        }
    }
}
