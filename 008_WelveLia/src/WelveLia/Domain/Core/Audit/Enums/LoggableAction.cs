/*
 * Audited action kinds with explicit values from 0 to 17, so reordering members does not change
 * any action's number.
 */
namespace WelveLia.Domain.Core.Audit.Enums;

public enum LoggableAction
{
    Entry = 0,
    Exit = 1,
    Create = 2,
    Update = 3,
    Delete = 4,
    Export = 5,
    ExportData = 6,
    Search = 7,
    Import = 8,
    Publish = 9,
    ChangeOwner = 10,
    Duplicate = 11,
    Download = 12,
    Upload = 13,
    ChangeLevel = 14,
    Execute = 15,
    Read = 16,
    Error = 17
}
