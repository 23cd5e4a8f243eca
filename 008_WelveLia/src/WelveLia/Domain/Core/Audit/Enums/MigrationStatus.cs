/*
 * Migration states numbered from 0 for Pending to 4 for Failed.
 */
namespace WelveLia.Domain.Core.Audit.Enums;

public enum MigrationStatus
{
    Pending = 0,
    Running = 1,
    Stopped = 2,
    Completed = 3,
    Failed = 4
}
