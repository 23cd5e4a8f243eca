/*
 * Criteria for listing recorders: status, version, license, department and position, modes,
 * creation time, search text, data issues, hidden ones, absence dates and schedule fields, on top
 * of sorting and paging. All but UtcOffsetMinutes are nullable, so each can be left unset.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    /// <summary>
    /// Recorder list criteria, added to the sort and paging fields inherited from
    /// EvvivioTableFilter.
    /// </summary>
    public class TaskRecorderFilter : EvvivioTableFilter
    {
        public bool? Status { get; set; }

        public string[]? Version { get; set; }

        public int? License { get; set; }

        public string[]? Department { get; set; }

        public string[]? Position { get; set; }

        public int[]? DialogMode { get; set; }

        public int[]? DarkRecorderMode { get; set; }

        public Dictionary<string, DateTime>? CreationTime { get; set; }

        public string? SearchString { get; set; }

        public bool? HasDataIssues { get; set; }

        public bool? ShowHidden { get; set; }

        public DateTime? AbsenceFrom { get; set; }

        public DateTime? AbsenceTo { get; set; }

        public string[]? TimeZones { get; set; }

        public string[]? WorkTimes { get; set; }

        public string[]? BreakTimes { get; set; }

        public string[]? WeekendDays { get; set; }

        /// <summary>
        /// Not nullable, so a request that omits it gets 0 minutes, that is UTC.
        /// </summary>
        public int UtcOffsetMinutes { get; set; }
    }
}
