/*
 * Markup strategies numbered 0 to 4, with MatchActions as the default zero value.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum MarkupType
{
    MatchActions = 0,
    MatchEvents = 1,
    MatchEventsAndActions = 2,
    Step = 3,
    SearchBySeries = 4
}
