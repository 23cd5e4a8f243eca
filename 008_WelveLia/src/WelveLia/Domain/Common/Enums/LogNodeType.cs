/*
 * Log node kinds numbered in steps of ten, from 10 to 40.
 */
namespace WelveLia.Domain.Common.Enums;

public enum LogNodeType
{
    Record = 10,
    Task = 20,
    TaskRecorderEvent = 30,
    DeletedChain = 40
}
