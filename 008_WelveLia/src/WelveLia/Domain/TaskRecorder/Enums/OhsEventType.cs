/*
 * OHS event kinds; OhsEntryUpdated is 0 and so the default.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum OhsEventType
{
    OhsEntryUpdated = 0,
    OhsEntryDeleted = 1,
    OrgStructureDeleted = 2
}
