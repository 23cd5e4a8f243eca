/*
 * Export scope: AllLogs is 1 and MarkedLogs implicitly 2.
 */
namespace WelveLia.Domain.TaskMining.Enums;

public enum ExportLogsType
{
    AllLogs = 1,
    MarkedLogs
}
