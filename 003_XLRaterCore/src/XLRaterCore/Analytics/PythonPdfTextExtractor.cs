/*
 * Checks that the PDF exists, then runs the configured script with a new PythonRunner rooted at
 * the script's folder. It passes {"pdf_path": ...} as JSON and returns the runner's string result
 * unchanged.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using XLRaterCore.Python;

namespace XLRaterCore.Analytics
{
    public sealed class PythonPdfTextExtractor
    {
        private readonly string _pythonExe;
        private readonly string _scriptPath;
        public PythonPdfTextExtractor(string pythonExe, string scriptPath)
        {
            _pythonExe  = pythonExe  ?? throw new ArgumentNullException(nameof(pythonExe));
            _scriptPath = scriptPath ?? throw new ArgumentNullException(nameof(scriptPath));
        }
        public string ExtractText(string pdfPath)
        {
            if (!File.Exists(pdfPath))
                throw new FileNotFoundException("PDF not found.", pdfPath);
            // The runner is given the script's folder and only its file name, so the script is run
            // from that folder.
            var runner = new PythonRunner(_pythonExe, Path.GetDirectoryName(_scriptPath));
            return runner.Execute(Path.GetFileName(_scriptPath),
                JsonConvert.SerializeObject(new { pdf_path = pdfPath }));
        }
    }
}
