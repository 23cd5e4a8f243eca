/*
 * Absence kinds numbered 1 to 4; 0 is not a member.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum AbsenceType
{
    Vacation = 1,
    Other = 2,
    External = 3,
    BrigadeList = 4
}
