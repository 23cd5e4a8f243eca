/*
 * Immutable record carrying one recorder's identity, status, licensing flags and schedule
 * settings; every member except LinkedToMonitorId must be set in an object initializer.
 */
using WelveLia.Common.Converters;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.TaskRecorder
{
    public sealed record TaskRecorderDetailsDto
    {
        public required int Id { get; init; }
        public required Guid GuidIdentifier { get; init; }
        public required string Name { get; init; }
        public required string Description { get; init; }
        public required string Status { get; init; }
        public required DateTime CreationTime { get; init; }
        public required DateTime LastSeen { get; init; }
        public required bool HasDataIssues { get; init; }
        public required string Department { get; init; }
        public required string Position { get; init; }
        public required bool IsDarkRecorder { get; init; }
        public required bool IsTickModeEnabled { get; init; }
        public required DateTime LastActivityDarkAt { get; init; }
        public required DateTime LastActivityTickAt { get; init; }
        public required bool LightRecorderLicensed { get; init; }
        public required bool DarkRecorderLicensed { get; init; }
        public required bool ScreenshotEnabled { get; init; }

        // Schedule settings
        public required string RecorderTimeZone { get; init; }
        /// <summary>
        /// Work and break bounds are kept as strings; nothing here parses them or checks their
        /// format or that start precedes end.
        /// </summary>
        public required string WorkStart { get; init; }
        public required string WorkEnd { get; init; }
        public required string BreakStart { get; init; }
        public required string BreakEnd { get; init; }
        /// <summary>
        /// DayOfWeekArrayConverter replaces the default System.Text.Json handling of this array, so
        /// the JSON form of weekend days is set by that converter.
        /// </summary>
        [JsonConverter(typeof(DayOfWeekArrayConverter))]
        public required DayOfWeek[] WeekendDays { get; init; }
        public required List<AbsencePeriodDto> Vacations { get; init; }
        public required List<AbsencePeriodDto> OtherAbsences { get; init; }
        /// <summary>
        /// This is the only member that is neither required nor init-only, so it stays null unless
        /// assigned and can change after construction.
        /// </summary>
        public int? LinkedToMonitorId { get; set; }
    }
}
