/*
 * Declares SchedulerSetting, a class with no members or behavior.
 */
namespace XLRater.Tasks
{
    public class SchedulerSetting
    {
    }
}
