/*
 * Pairs a reload flag with a JSON configuration string.
 */
namespace XLRaterUI.Configs
{
    public class ReloadConfig
    {
        public bool Reload { get; set; }
        public string JsonConfig { get; set; }
        public ReloadConfig() { }
    }
}
