/*
 * Immutable positional record for one recorded UI event: timestamp string, event type, app, window
 * and control details.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record OccurrenceEventDto(
    string Iso,
    string EventType,
    string App,
    string WindowTitle,
    string ControlType,
    string ControlContent,
    string XPath);
