/*
 * A single event of a project log, or an audit entry built by the second constructor. It carries
 * the event's type, time, text, target and process name, plus markup links: the marked node, a
 * parent, a target node and metadata. EventRating grades how complete its descriptive fields are.
 * TaskEventId and RecordDate are read-only aliases for MarkedEventNodeId and EventTime.
 */
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskRecorder.Interfaces;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class TaskRecorderProjectLogEvent : ITaskRecorderSimpleEvent
    {
        [Key]
        public Guid Id { get; set; }
        public string Type { get; set; }
        public int EventId { get; set; }
        public DateTime EventTime { get; set; }
        public string? Info { get; set; }
        public string? TargetName { get; set; }

        public string EventMask { get; set; }
        public string? ProcessName { get; set; }
        public Guid? MarkedEventNodeId { get; set; }
        public Guid? ScreenshotId { get; set; }
        public bool IsHidden { get; set; }
        public bool IsOptional { get; set; }
        public Guid SourceLogId { get; set; }
        public bool IsMatching { get; set; }
        public Guid? ParentId { get; set; }
        public TaskRecorderEventTargetNode? TargetNode { get; set; }
        public Guid? TaskEventId => MarkedEventNodeId;
        public DateTime RecordDate => EventTime;
        /// <summary>
        /// Clears ParentId only; no other field changes.
        /// </summary>
        public void RemoveFromParent() => ParentId = null;

        public List<MetadataDimensional> Metas { get; set; } = [];

        /// <summary>
        /// Leaves every property at its default, so Type and EventMask start as null.
        /// </summary>
        public TaskRecorderProjectLogEvent() { }

        /// <summary>
        /// An audit entry: the message, the audit log it belongs to and an optional target.
        /// </summary>
        public TaskRecorderProjectLogEvent(string info, AuditLogType type, string? targetName)
        {
            Info = info;
            // Type stores the enum member's name as text, not its number.
            Type = type.ToString();
            TargetName = targetName;
            // An empty string, so an audit entry never has a null mask.
            EventMask = string.Empty;
            // Taken from the UTC clock at construction.
            EventTime = DateTime.UtcNow;
        }

        /// <summary>
        /// An empty string counts as missing, the same as null.
        /// </summary>
        [NotMapped]
        bool HasProcessName => !String.IsNullOrEmpty(ProcessName);
        [NotMapped]
        bool HasControlType => !String.IsNullOrEmpty(TargetName);
        [NotMapped]
        bool HasControlContent => !String.IsNullOrEmpty(Info);

        [NotMapped]
        public EventRatingType EventRating
        {
            get
            {
                // Checks run from most to least complete. All three fields set gives Complete.
                // Target and info without a process name gives Partial. A process name with one or
                // neither of the others gives Broken. Anything else, such as only TargetName,
                // gives Invalid.
                if (HasProcessName && HasControlType && HasControlContent)      return EventRatingType.Complete;
                if (HasControlType && HasControlContent)                        return EventRatingType.Partial;
                if (HasProcessName)                                             return EventRatingType.Broken;
                return                                                                 EventRatingType.Invalid;
            }
        }
    }
}
