/*
 * Export format choices; RTF is the only member and equals 1.
 */
namespace WelveLia.Domain.TaskMining.Enums;

public enum ExportLogsFormat
{
    RTF = 1,
}
