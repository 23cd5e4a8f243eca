using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Shared.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    /// <summary>
    /// Class for UserEvent table
    /// UserEvents are the events recorded by RecordingApp
    /// We support: mouse clicks, screenshots, keyboard check
    /// </summary>
    public class UserEvent
    {
        /// <summary>
        /// UserEvent Id
        /// </summary>
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// Type of the event
        /// Mouse click, screenshot or keyboard check
        /// </summary>
        public EventType EventType { get; set; }
        /// <summary>
        /// The time at the user device when the event occured
        /// </summary>
        public DateTime EventTime { get; set; }
        /// <summary>
        /// Name of the processs that was active when this event occured
        /// </summary>
        public string? ProcessName { get; set; }
        /// <summary>
        /// Title of the window that was active when this event occured
        /// </summary>
        public string? WindowTitle { get; set; }
        /// <summary>
        /// Type of the control that user have clicked on
        /// (button for instance)
        /// </summary>
        public string? ControlType { get; set; }
        /// <summary>
        /// Typped text of the click event
        /// </summary>
        public string? ControlContent { get; set; }
        /// <summary>
        /// Screenshot ID
        /// </summary>
        public Guid? ScreenshotId { get; set; }

        /// <summary>
        /// Stored as PostgreSQL jsonb, so non-null text must be valid JSON or the write fails.
        /// </summary>
        [Column(TypeName = "jsonb")]
        public string? AdditionalInfo { get; set; }
        /// <summary>
        /// Xpath of the event
        /// </summary>
        public string? XPath { get; set; }

        /// <summary>
        /// Nullable here, while TaskRecorderProjectLogEvent.EventMask is non-nullable, so a null
        /// has no direct counterpart there.
        /// </summary>
        public string? EventMask { get; set; }
        /// <summary>
        /// X-coord of the event
        /// </summary>
        public int X { get; set; }
        /// <summary>
        /// Y-coord of the event
        /// </summary>
        public int Y { get; set; }
        /// <summary>
        /// For MetadataDimensional
        /// </summary>
        public int? MetadataId { get; set; }
        /// <summary>
        /// MetadataId is optional, so this navigation can be null despite its non-nullable type.
        /// </summary>
        public virtual MetadataDimensional MetadataDimensional { get; set; }
        /// <summary>
        /// UserTaskRecord, for which this event was created
        /// </summary>
        public int? UserTaskRecordId { get; set; }
        /// <summary>
        /// UserTaskRecordId is optional, so this navigation can be null despite its non-nullable
        /// type.
        /// </summary>
        public UserTaskRecord UserTaskRecord { get; set; }

        /// <summary>
        /// These helpers are private and not mapped, so EF ignores them.
        /// </summary>
        [NotMapped]
        private bool HasProcessName => !String.IsNullOrEmpty(ProcessName);
        [NotMapped]
        private bool HasControlType => !String.IsNullOrEmpty(ControlType);
        [NotMapped]
        private bool HasControlContent => !String.IsNullOrEmpty(ControlContent);

        /// <summary>
        /// Graded by which fields are filled. ProcessName, ControlType and ControlContent all
        /// filled gives Complete. ControlType and ControlContent without ProcessName gives Partial.
        /// ProcessName with only ControlType gives Broken. ControlType alone gives Invalid.
        /// </summary>
        [NotMapped]
        public EventRatingType EventRating
        {
            get
            {
                // Order matters: Complete is tested first because Partial's condition also holds
                // for it.
                if (HasProcessName && HasControlType && HasControlContent)      return EventRatingType.Complete;
                if (HasControlType && HasControlContent)                        return EventRatingType.Partial;
                if (HasProcessName)                                             return EventRatingType.Broken;
                return                                                                 EventRatingType.Invalid;
            }
        }
    }
}
