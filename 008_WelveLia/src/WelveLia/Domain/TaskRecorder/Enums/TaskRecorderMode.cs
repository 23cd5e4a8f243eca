/*
 * Recorder modes Dialog, Dark and Tick; Dialog is 0 and the default.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum TaskRecorderMode
{
    Dialog,
    Dark,
    Tick
}
