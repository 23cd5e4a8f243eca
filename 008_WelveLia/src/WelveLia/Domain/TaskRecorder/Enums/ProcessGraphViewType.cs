/*
 * Graph view choice between actions and events; Actions is the default 0.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum ProcessGraphViewType
{
    Actions = 0,
    Events = 1
}
