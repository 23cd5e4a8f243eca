/*
 * A named action found in a universal recorder process, with its time span, event count, source
 * log id and a flag for not matching a project action.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class UniversalRecorderLogAction
    {
        [Key]
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public DateTime StartEventTime { get; set; }
        public DateTime EndEventTime { get; set; }
        public int EventsCount { get; set; }

        public Guid UniversalRecorderProcessId { get; set; }
        /// <summary>
        /// Defaults to null; UniversalRecorderProcessId holds the link to the process.
        /// </summary>
        public UniversalRecorderProcess? UniversalRecorderProcess { get; set; } = null;

        public int SourceLogId { get; set; }
        
        public bool IsNotMatchProjectAction { get; set; }
    }
}
