/*
 * Alert categories numbered from 1, so the default value 0 matches no member.
 */
namespace WelveLia.Domain.TaskMining.Enums;

public enum AlertCategory
{
    ClickhouseUnavailable = 1,
    ClickhouseNotGrantsForWrite = 2,
    MigrationProblem = 3,
    DataSchemaProblem = 4,
    InactiveRecorders = 5,
}
