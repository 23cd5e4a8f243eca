/*
 * A node in a project log's markup. It references an action, an action template, start and end
 * task events and a source event, and holds a cost in seconds, the event time, a property status,
 * and parent, next and previous ids.
 */
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskRecorder.Interfaces;
using System;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class TaskRecorderProjectLogNode : ITaskRecorderLogNode
    {
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Event type
        /// </summary>
        public LogNodeType NodeType { get; set; }

        public Guid? ActionId { get; set; }
        public TaskRecorderProjectAction? Action { get; set; }

        public TaskRecorderProjectActionTemplate? ActionTemplate { get; set; }

        public Guid? ActionTemplateId { get; set; }

        public Guid? StartTaskEventId { get; set; }

        public Guid? EndTaskEventId { get; set; }

        public int? SecondsCost { get; set; }

        /// <summary>
        /// Source id
        /// </summary>
        public Guid? EventId { get; set; }

        /// <summary>
        /// Source event
        /// </summary>
        public TaskRecorderProjectLogEvent? Event { get; set; }

        /// <summary>
        /// The interface getter only suppresses the null warning, so it can still return null. The
        /// setter casts, so assigning another ITaskRecorderLogEvent type throws
        /// InvalidCastException.
        /// </summary>
        ITaskRecorderLogEvent ITaskRecorderLogNode.Event { get => Event!; set => Event = (TaskRecorderProjectLogEvent)value; }

        /// <summary>
        /// Event time
        /// </summary>
        public DateTime EventTime { get; set; }

        public Guid SourceLogId { get; set; }

        public PropertyStatus PropertyStatus { get; set; }

        public Guid? ParentId { get; set; }
        public Guid? Next { get; set; }
        public Guid? Previous { get; set; }

        /// <summary>
        /// Clears ParentId only; Next and Previous keep their values.
        /// </summary>
        public void RemoveFromParent() => ParentId = null;
    }
}
