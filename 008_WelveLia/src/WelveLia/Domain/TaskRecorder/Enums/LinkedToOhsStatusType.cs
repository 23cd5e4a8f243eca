/*
 * OHS link states; NotLinkedToOhs is 0, so an unset field reads as unlinked.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum LinkedToOhsStatusType
{
    NotLinkedToOhs = 0,
    LinkedToOhs = 1,
    OhsLinkBroken = 2
}
