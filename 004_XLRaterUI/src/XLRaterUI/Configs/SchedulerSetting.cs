/*
 * Declares a memberless class that has only a parameterless constructor.
 */
namespace XLRaterUI.Configs
{
    public class SchedulerSetting
    {
        public SchedulerSetting()
        {
        }
    }
}
