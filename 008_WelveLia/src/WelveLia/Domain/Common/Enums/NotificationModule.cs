/*
 * Each module is a distinct single bit, from 1 for Map to 32 for Recorder.
 */
namespace WelveLia.Domain.Common.Enums;

public enum NotificationModule
{
    Map = 1,
    Monitoring = 1 << 1,
    ProjectSynchro = 1 << 2,
    ProjectError = 1 << 3,
    Approval = 1 << 4,
    Recorder = 1 << 5
}
