/*
 * Holds the fixed strings and integer codes used for BPMN diagrams: shape names in Elements, user
 * property names in UserProperties, and the integer values those properties or line settings take,
 * grouped by kind in nested static classes. Every member is a compile-time constant, so its value
 * is copied into the code that uses it.
 */
namespace WelveLia.BusinessStudioTools.Constants;

internal static class BsBpmnConstants
{
    // Element names
    internal static class Elements
    {
        // BPMN
        public const string Action = "BPMN Action";
        /// <summary>
        /// Each of these element strings also appears as a key in the Visio-to-BPMN stencil
        /// mapping, which compares keys without regard to case, so keep the two lists in step.
        /// </summary>
        public const string Event = "BPMN Event";
        public const string Gateway = "BPMN Gateway";
        public const string DataObject = "BPMN Data Object";
        public const string Database = "BPMN Database";
        public const string CollapsedPool = "BPMN Collapsed Pool";
        // CFF & BPMN
        public const string CffContainer = "CFF Container";
        public const string Swimlane = "Swimlane";
        public const string SwimlaneVertical = "Swimlane (vertical)";
        // Not BPMN
        public const string Annotation = "Annotation";
        public const string DynamicConnector = "Dynamic connector";
    }

    // User properties
    internal static class UserProperties
    {
        /// <summary>
        /// Write these as UserProperties.EventType and so on, because inside BsBpmnConstants a bare
        /// EventType, TriggerType, GateType or TaskType names the nested class of codes below.
        /// </summary>
        public const string EventType = "EventType";
        public const string TriggerType = "TriggerType";
        public const string GateType = "GateType";
        public const string TaskType = "TaskType";
        public const string SubProcessType = "SubProcessType";
    }

    // Event types
    internal static class EventType
    {
        /// <summary>
        /// The codes are not consecutive: 3 is skipped between IntermediateCatch and
        /// IntermediateThrow.
        /// </summary>
        public const int Start = 0;
        public const int End = 1;
        public const int IntermediateCatch = 2;
        public const int IntermediateThrow = 4;
    }

    // Trigger types
    internal static class TriggerType
    {
        /// <summary>
        /// None is 0, and every other trigger is a distinct power of two, from 1 for Message up to
        /// 2048 for Terminate.
        /// </summary>
        public const int None = 0;
        public const int Message = 1;
        public const int Timer = 2;
        public const int Conditional = 4;
        public const int Error = 8;
        public const int Escalation = 16;
        public const int Link = 32;
        public const int Cancel = 64;
        public const int Compensation = 128;
        public const int Signal = 256;
        public const int Multiple = 512;
        public const int ParallelMultiple = 1024;
        public const int Terminate = 2048;
    }

    // Gateway types
    internal static class GateType
    {
        public const int Xor = 8;
        public const int Parallel = 32;
    }

    // Task types
    internal static class TaskType
    {
        public const int UserTask = 24;
        public const int ManualTask = 40;
        public const int ScriptTask = 56;
        public const int ServiceTask = 72;
        public const int BusinessRuleTask = 88;
    }

    // Supporting values
    internal static class EndArrow
    {
        /// <summary>
        /// EndArrow and LinePattern each define just one value, for connector styling.
        /// </summary>
        public const int Open = 3;
    }

    internal static class LinePattern
    {
        public const int Dotted = 10;
    }
}
