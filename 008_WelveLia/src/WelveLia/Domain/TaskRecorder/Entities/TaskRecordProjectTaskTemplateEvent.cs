/*
 * One event of a project action template, pointing back to its source project event, with its
 * type, text, target, mask, optional flag and position.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class TaskRecordProjectTaskTemplateEvent
    {
        [Key]
        public Guid Id { get; set; }

        public Guid ActionTemplateId { get; set; }
        
        /// <summary>
        /// Source project event id
        /// </summary>
        public Guid? EventId { get; set; }

        /// <summary>
        /// LogEvent type
        /// </summary>
        public string Type { get; set; }

        public string? Info { get; set; }

        public string? TargetName { get; set; }

        /// <summary>
        /// TaskRecorderProjectActionTemplate.GetMatchPercent counts the template events whose
        /// EventMask is in a given list.
        /// </summary>
        public string EventMask { get; set; }

        public bool IsOptional { get; set; }

        public bool HasParamsMask { get; set; }

        public int SortSequence { get; set; }
    }
}
