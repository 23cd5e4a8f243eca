/*
 * OHS update notifications numbered 0 to 9; linking and unlinking each come as a pair, one for a
 * single recorder and one for many.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum TaskRecorderOhsUpdateType
{
    RecorderLinkedToOhs = 0,
    RecordersLinkedToOhs = 1,
    RecorderUnlinkedFromOhs = 2,
    RecordersUnlinkedFromOhs = 3,
    OhsEntryDeleted = 4,
    OrgStructureDeleted = 5,
    RecordersOhsDataUpdated = 6,
    WorkingProgramsUnlinkedFromOhs = 7,
    WorkingProgramsOhsDataUpdated = 8,
    OhsStructureChanged = 9,
}
