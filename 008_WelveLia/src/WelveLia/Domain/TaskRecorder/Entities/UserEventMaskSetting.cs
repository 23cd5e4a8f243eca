using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    /// <summary>
    /// Class for UserEventMaskSetting table
    /// This entity takes the XPath mask settings created by expert user for the task
    /// It determines which attributes should be compared in the XPath
    /// </summary>
    public class UserEventMaskSetting
    {
        /// <summary>
        /// Entity Id
        /// </summary>
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// True, if XPath field EventType participates in XPath match
        /// False exclude it from matching
        /// </summary>
        public bool EventType { get; set; }
        /// <summary>
        /// True, if XPath field ProcessName participates in XPath match
        /// False exclude it from matching
        /// </summary>
        public bool ProcessName { get; set; }
        /// <summary>
        /// True, if XPath field WindowTitle participates in XPath match
        /// False exclude it from matching
        /// </summary>
        public bool WindowTitle { get; set; }
        /// <summary>
        /// True, if XPath field ControlType participates in XPath match
        /// False exclude it from matching
        /// </summary>
        public bool ControlType { get; set; }
        /// <summary>
        /// True, if XPath field ControlContent participates in XPath match
        /// False exclude it from matching
        /// </summary>
        public bool ControlContent { get; set; }
        public string? EventMask { get; set; }

        public UserEventMaskSetting() { }

        public UserEventMaskSetting(bool eventType, bool processName, bool windowTitle, bool controlType, bool controlContent)
        {
            EventType = eventType;
            ProcessName = processName;
            WindowTitle = windowTitle;
            ControlType = controlType;
            ControlContent = controlContent;
        }
    }
}
