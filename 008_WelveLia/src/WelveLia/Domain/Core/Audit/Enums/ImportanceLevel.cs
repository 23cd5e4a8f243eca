/*
 * Three severity levels numbered 0 to 2, from Info to Error.
 */
namespace WelveLia.Domain.Core.Audit.Enums;

public enum ImportanceLevel
{
    Info = 0,
    Warn = 1,
    Error = 2
}
