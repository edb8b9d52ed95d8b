namespace XLRater.Task
{
    public class SchedulerSetting
    {
    }
}
