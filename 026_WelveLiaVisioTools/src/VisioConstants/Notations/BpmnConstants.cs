/*
 * Names of BPMN shapes, actions and properties as they appear in Visio masters. Elements holds
 * lowercase master names, which MapVisioToBpmn compares exactly, plus InnerElements, the
 * case-insensitive set of names that GenerateComparisions drops from its result. The Actions and
 * Properties groups hold identifiers with their exact casing.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.VisioTools.VisioConstants.Notations
{
    public static class BpmnConstants
    {
        public static class Elements
        {
            /// <summary>
            /// Values are lowercase with spaces; ComparisionMaster lowercases NameU on assignment,
            /// which lines such names up with these constants.
            /// </summary>
            public const string Task = "task";
            public const string Gateway = "gateway";
            public const string IntermediateEvent = "intermediate event";
            public const string EndEvent = "end event";
            public const string StartEvent = "start event";
            /// <summary>
            /// Hyphens and spaces are part of the value: "collapsed sub-process" matches, but
            /// "collapsed subprocess" does not.
            /// </summary>
            public const string CollapsedSubProcess = "collapsed sub-process";
            public const string ExpandedSubProcess = "expanded sub-process";
            public const string TextAnnotation = "text annotation";
            public const string SequenceFlow = "sequence flow";
            public const string Association = "association";
            public const string MessageFlow = "message flow";
            public const string Message = "message";
            public const string DataObject = "data object";
            public const string DataStore = "data store";
            public const string Group = "group";
            /// <summary>
            /// The spaces around the slash are part of the name.
            /// </summary>
            public const string PoolLane = "pool / lane";
            public const string CFFContainer = "cff container";
            public const string SwimlaneList = "swimlane list";
            public const string Swimlane = "swimlane";
            public const string PhaseList = "phase list";
            public const string Separator = "separator";
            public const string SeparatorVertical = "separator (vertical)";
            public const string DynamicConnector = "dynamic connector";

            /// <summary>
            /// The set of names that GenerateComparisions filters out. OrdinalIgnoreCase makes
            /// "Swimlane" and "swimlane" match alike; Swimlane and PhaseList appear here even
            /// though MapVisioToBpmn maps them to "horizontalRoad".
            /// </summary>
            public static readonly IReadOnlySet<string> InnerElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Separator,
                SeparatorVertical,
                PhaseList,
                SwimlaneList,
                Swimlane,
                TextAnnotation,
                Message,
            };
        }

        /// <summary>
        /// Action names grouped by element kind; unlike Elements, they are PascalCase identifiers
        /// without spaces.
        /// </summary>
        public static class Actions
        {
            /// <summary>
            /// Compensation has the same value as Markers.Compensation, so the two cannot be told
            /// apart by the string alone.
            /// </summary>
            public static class Events
            {
                public const string Message = "Message";

                public const string Timer = "Timer";
                public const string Conditional = "Conditional";
                public const string Signal = "Signal";

                public const string Multiple = "Multiple";

                public const string ParallelMultiple = "ParallelMultiple";

                public const string Terminate = "Terminate";

                public const string Error = "Error";
                public const string Cancel = "Cancel";
                public const string Compensation = "Compensation";

                public const string Link = "Link";

                public const string Escalation = "Escalation";

                public const string IntermediateThrowing = "IntermediateThrowing";

                public const string IntermediateNonInterrupting = "IntermediateNonInterrupting";
                public const string StartNonInterrupting = "StartNonInterrupting";
            }
            /// <summary>
            /// Gateway kinds; MapVisioToBpmn maps the gateway master itself to gateway_xor whatever
            /// these values are.
            /// </summary>
            public static class Gateways
            {
                public const string ExclusiveDataWithMarker = "ExclusiveDataWithMarker";

                public const string ExclusiveEvent = "ExclusiveEvent";

                public const string Inclusive = "Inclusive";

                public const string Parallel = "Parallel";

                public const string Complex = "Complex";
            }

            /// <summary>
            /// Activity markers for loops, ad-hoc, compensation and collections.
            /// </summary>
            public static class Markers
            {
                public const string StandardLoop = "StandardLoop";
                public const string ParallelLoop = "ParallelLoop";
                public const string SequentialLoop = "SequentialLoop";
                public const string AdHoc = "AdHoc";

                public const string Compensation = "Compensation";
                public const string BpmnCollection = "BpmnCollection";

                public const string BpmnMultiInstance = "Row_1"; // Actually it's "BpmnMultiInstance" from BPMN_2_0 Extension, but the MasterName coincides with PlainParallel, so that's the reason.
            }

            /// <summary>
            /// Call and Event carry a Boundary prefix in their values, unlike their constant names.
            /// </summary>
            public static class SubProcesses
            {
                public const string Transaction = "Transaction";

                public const string Call = "BoundaryCall";

                public const string Event = "BoundaryEvent";
            }

            /// <summary>
            /// Task types that refine the generic task element.
            /// </summary>
            public static class Tasks
            {
                public const string Service = "Service";

                public const string Receive = "Receive";

                public const string Send = "Send";

                public const string User = "User";

                public const string Manual = "Manual";

                public const string BusinessRule = "BusinessRule";

                public const string Script = "Script";
            }

            /// <summary>
            /// HeadingSide is the only user-section row name kept here.
            /// </summary>
            public static class UserProperties
            {
                public const string HeadingSide = "HeadingSide";
            }
        }

        /// <summary>
        /// Property names with a Bpmn prefix, kept apart from the action names above.
        /// </summary>
        public static class Properties
        {
            public const string BpmnName = "BpmnName";

            public const string BpmnTaskType = "BpmnTaskType";

            public const string BpmnInstance = "BpmnInstance";
        }
    }
}
