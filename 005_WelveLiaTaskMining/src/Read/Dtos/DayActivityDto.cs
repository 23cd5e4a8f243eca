/*
 * Immutable positional records for a day's activity: a total of active seconds plus read-only
 * lists of operation, process and theme entries, with a separate operation shape keyed by local
 * id.
 */
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos
{
    public record DayOperationDto(int OpId, string OpName, string App, string StartIso, double DurationSeconds, int TraceId, int OccurrenceIndex);
    public record DayProcessDto(int ProcOccId, string ProcessName, string StartIso, double SpanSeconds, double DurationSeconds);
    public record DayThemeDto(int ThemeOccId, int ThemeLocalId, string ThemeName, string StartIso, double SpanSeconds, double DurationSeconds);
    /// <summary>
    /// Unlike DayOperationDto, duration here is a whole-number DurMin rather than fractional
    /// seconds.
    /// </summary>
    public record OccurrenceOperationDto(int LocalId, string Name, string App, string StartIso, int DurMin, int TraceId, int OccurrenceIndex);
    public record EmployeeDayDto(
        double ActiveSeconds,
        IReadOnlyList<DayOperationDto> Operations,
        IReadOnlyList<DayProcessDto> Processes,
        IReadOnlyList<DayThemeDto> Themes);
}
