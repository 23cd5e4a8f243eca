/*
 * Dark recorder modes; Off is 0 and therefore the default value.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum DarkRecorderMode
{
    Off,
    Tick,
    Universal
}
