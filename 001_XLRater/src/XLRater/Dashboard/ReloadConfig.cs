/*
 * Pairs a reload flag with a JSON configuration string.
 */
namespace XLRater.Dashboard
{
    public class ReloadConfig
    {
        public bool Reload { get; set; }

        public string JsonConfig { get; set; }

    }
}
