/*
 * Callback signature that receives one agent log entry per call.
 */
namespace XLRaterCore.AI
{
    public delegate void AgentLogHandler(AgentLogEntry entry);
}
