/*
 * Contract that runs a named script with JSON input text and returns a string.
 */
namespace XLRaterCore.Python
{
    public interface IPythonRunner
    {
        string Execute(string scriptName, string inputJson);
    }
}
