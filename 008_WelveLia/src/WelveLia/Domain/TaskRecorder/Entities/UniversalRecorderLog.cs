using WelveLia.Domain.TaskMining.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    /// <summary>
    /// Markup summary for one recorder log; the counts are stored values, not computed here.
    /// </summary>
    public class UniversalRecorderLog
    {
        /// <summary>
        /// TaskRecording log Id. Must be the same as recorder log ID
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Status (stage) of markup process
        /// </summary>
        public LogMarkupStatus Status { get; set; }

        /// <summary>
        /// TimeStamp of a markup session upload
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// A log duration
        /// </summary>
        public TimeSpan LogDuration { get; set; }

        public int SourceRecordId { get; set; }

        /// <summary>
        /// Nullable, so a log can exist outside any project.
        /// </summary>
        public Guid? ProjectId { get; set; }

        public int MarkedActionsCount { get; set; }

        public int EventsCount { get; set; }

        public int MarkedEventsCount { get; set; }

        public int ProcessesFoundCount { get; set; }

        /// <summary>
        /// Not initialised, so Recorders is null until assigned or loaded.
        /// </summary>
        public ICollection<TaskRecorder> Recorders { get; set; }
    }
}
