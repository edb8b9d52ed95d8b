/*
 * Runs a named script under a fixed Python interpreter, writing JSON to its standard input and
 * returning whatever it writes to standard output. The constructor checks once that the
 * interpreter and script directory exist. Each call then checks its own script file and throws
 * with the captured error output when the process exits non-zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace XLRaterCore.Python
{
    public sealed class PythonRunner : IPythonRunner
    {
        private readonly string _pythonExe;
        private readonly string _scriptsDir;

        public PythonRunner(string pythonExe, string scriptsDir)
        {
            // Paths are checked when the runner is built, so a misconfigured interpreter or script
            // folder fails at construction rather than on the first call.
            if (!File.Exists(pythonExe))
                throw new FileNotFoundException("python.exe not found.", pythonExe);
            if (!Directory.Exists(scriptsDir))
                throw new DirectoryNotFoundException("Scripts dir not found: " + scriptsDir);

            _pythonExe = pythonExe;
            _scriptsDir = scriptsDir;
        }

        public string Execute(string scriptName, string inputJson)
        {
            // Path.Combine returns scriptName unchanged when it is an absolute path, so the script
            // directory only applies to relative names.
            string scriptPath = Path.Combine(_scriptsDir, scriptName);
            if (!File.Exists(scriptPath))
                throw new FileNotFoundException("Script not found: " + scriptPath);

            var psi = new ProcessStartInfo
            {
                FileName               = _pythonExe,
                Arguments              = $"\"{scriptPath}\"",
                UseShellExecute        = false,
                RedirectStandardInput  = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };

            using var process = Process.Start(psi);

            // Write JSON to stdin and close
            using (var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                writer.Write(inputJson ?? "{}");

            // The stdin writer was disposed just above, closing the pipe so the script sees end of
            // input. Stderr is drained asynchronously while stdout is read to the end, so a script
            // that fills one pipe cannot block waiting for the other.
            var stderrTask = new StreamReader(process.StandardError.BaseStream,  new UTF8Encoding(false)).ReadToEndAsync();
            string stdout = new StreamReader(process.StandardOutput.BaseStream, new UTF8Encoding(false)).ReadToEnd();
            string stderr = stderrTask.Result;

            process.WaitForExit();

            // Only the exit code decides failure; on success stderr is discarded and stdout is
            // returned as-is, with no check that it is valid JSON.
            if (process.ExitCode != 0)
                throw new Exception($"Script '{scriptName}' exited {process.ExitCode}.\nstderr: {stderr}");

            return stdout;
        }
    }
}
