/*
 * Two event kinds, one for each CPU usage limit, minimum and maximum.
 */
namespace Peldenor.Core.Diagnostics
{
    public enum ProcessMonitorEventType
    {
        MinCpuUsageExceeded,
        MaxCpuUsageExceeded
    }
}
