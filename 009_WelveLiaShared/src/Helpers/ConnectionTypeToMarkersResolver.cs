/*
 * Translates between a connector's appearance (start marker, end marker, line style, middle
 * marker, edge type) and a ConnectionType value, in both directions. The reverse lookup needs a
 * notation name and matches the appearance against that notation's own table, so one marker tuple
 * can stand for different types in different notations. The forward lookup ignores notation and
 * gives each type one fixed tuple. Because several types share a tuple (Delegate and
 * CommunicationPath, Default and Triggering, UmlAssociation and ArchimateAssociation), a
 * forward-then-reverse round trip gives back the starting type only when the notation's table
 * resolves that tuple to it.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Helpers
{
    /// <summary>
    /// Provides bidirectional mapping between notation-specific ConnectorVisualProperties and ConnectionType.
    /// </summary>
    public static class ConnectionTypeToMarkersResolver
    {
        /// <summary>
        /// Record type that encapsulates the visual properties of a connector.
        /// </summary>
        /// <param name="MarkerStart">The marker at the start of the connector.</param>
        /// <param name="MarkerEnd">The marker at the end of the connector.</param>
        /// <param name="LineStyle">The line style/stroke dasharray.</param>
        /// <param name="MarkerMiddle">The marker in the middle of the connector.</param>
        /// <param name="EdgeType">The edge type (e.g., "step", "straight").</param>
        public record ConnectorVisualProperties(
            string MarkerStart,
            string MarkerEnd,
            string LineStyle,
            string MarkerMiddle,
            string EdgeType = "step");

        /// <summary>
        /// Gets the ConnectionType that corresponds to a notation-specific ConnectorVisualProperties set.
        /// </summary>
        public static ConnectionType GetConnectionTypeFromVisualProperties(string notation, ConnectorVisualProperties? props)
        {
            // Lower-casing makes the notation lookup case-insensitive, so "BPMN" and "Bpmn" both
            // reach the "bpmn" table. A null notation throws here rather than falling through to
            // the default table. Only the notation is normalised: the marker strings inside props
            // are compared exactly as given, so "ArrowClosed" matches nothing.
            string notationKey = notation.ToLower();
            // Each positional pattern deconstructs the record in parameter order (start, end, line
            // style, middle, edge type). Arms are tried from top to bottom and the first match
            // wins. A null props fails every positional pattern and reaches the discard arm,
            // giving Default. The specific arms that check the middle marker ("deploy",
            // "manifest", "assembled") must stay above the broader arms with the same first three
            // values, or they could never match. Edge type is checked only by the c4 and dragon
            // tables. For example, dragon with ("line","line","thick","","skewer") gives Skewer,
            // but with edge type "step" it gives Default. An unknown notation uses the last table,
            // which only recognises DataStoreReference.
            return notationKey
                switch
            {
                "archimate" => props switch
                {
                    ("filledRhomb", "line", "solid", _, _) => ConnectionType.Composition,
                    ("rhomb", "line", "solid", _, _) => ConnectionType.Aggregation,
                    ("filledCircle", "arrowclosed", "solid", _, _) => ConnectionType.Assignment,
                    ("line", "arrowEmpty", "dotted", _, _) => ConnectionType.Realization,
                    ("line", "arrowEmpty", "solid", _, _) => ConnectionType.Specialization,
                    ("line", "arrowLine", "solid", _, _) => ConnectionType.Serving,
                    ("line", "arrowLine", "dashed", _, _) => ConnectionType.Influence,
                    ("line", "line", "dotted", _, _) => ConnectionType.Access,
                    ("line", "line", "solid", _, _) => ConnectionType.ArchimateAssociation,
                    ("line", "arrowclosed", "solid", _, _) => ConnectionType.Triggering,
                    ("line", "arrowclosed", "dashed", _, _) => ConnectionType.Flow,
                    _ => ConnectionType.Default
                },
                "uml_deployment" => props switch
                {
                    ("line", "arrowLine", "dashed", "deploy", _) => ConnectionType.Deployment,
                    ("line", "arrowLine", "dashed", "manifest", _) => ConnectionType.Manifestation,
                    ("line", "line", "solid", _, _) => ConnectionType.UmlAssociation,
                    ("line", "arrowRound", "solid", _, _) => ConnectionType.CommunicationPath,
                    ("line", "arrowSharp", "solid", _, _) => ConnectionType.Generalization,
                    ("line", "arrowSharp", "dashed", _, _) => ConnectionType.UmlRealization,
                    ("line", "arrowLine", "dashed", _, _) => ConnectionType.Dependency,
                    _ => ConnectionType.Default
                },
                "uml_component" => props switch
                {
                    ("line", "arrowLine", "dashed", "deploy", _) => ConnectionType.Deployment,
                    ("line", "line", "solid", "assembled", _) => ConnectionType.Assembled,
                    ("line", "line", "solid", _, _) => ConnectionType.UmlAssociation,
                    ("line", "arrowRound", "solid", _, _) => ConnectionType.Delegate,
                    ("line", "arrowSharp", "solid", _, _) => ConnectionType.Generalization,
                    ("line", "arrowSharp", "dashed", _, _) => ConnectionType.UmlRealization,
                    ("line", "arrowLine", "dashed", _, _) => ConnectionType.Dependency,
                    _ => ConnectionType.Default
                },
                "bpmn" or "workflow" or "epc" or "vad" or "dfd" => props switch
                {
                    ("circle", "arrowEmpty", "dashed", _, _) => ConnectionType.MessageFlow,
                    ("line", "arrowLine", "dotted", _, _) => ConnectionType.Association,
                    ("crossed", "arrowclosed", "solid", _, _) => ConnectionType.DefaultSequenceFlow,
                    ("rhomb", "arrowclosed", "solid", _, _) => ConnectionType.ConditionalSequenceFlow,
                    ("messageInitiating", "arrowEmpty", "dashed", _, _) => ConnectionType.InitiatingMessageFlowWithDecorator,
                    ("messageReply", "arrowEmpty", "dashed", _, _) => ConnectionType.NonInitiatingMessageFlowWithDecorator,
                    _ => ConnectionType.Default
                },
                "c4" => props switch
                {
                    ("line", "arrowclosed", "dashed", _, "straight") => ConnectionType.StraightFlow,
                    _ => ConnectionType.Default
                },
                "dragon" => props switch
                {
                    ("line", "line", "thick", _, "skewer") => ConnectionType.Skewer,
                    _ => ConnectionType.Default
                },
                _ => props switch
                {
                    ("line", "arrowLine", "solid", _, _) => ConnectionType.DataStoreReference,
                    _ => ConnectionType.Default
                }
            };
        }

        /// <summary>
        /// Gets the ConnectorVisualProperties that correspond to a ConnectionType.
        /// </summary>
        public static ConnectorVisualProperties GetVisualPropertiesFromConnectionType(ConnectionType connectionType)
        {
            // Every tuple leaves the middle marker empty except Deployment ("deploy"),
            // Manifestation ("manifest") and Assembled ("assembled"). Every tuple keeps the
            // record's default edge type "step" except Skewer and StraightFlow. Enum values not
            // listed fall to the same tuple as Default. Worked example: Deployment gives
            // ("line","arrowLine","dashed","deploy","step"). The uml_deployment and uml_component
            // tables map this back to Deployment. The archimate table ignores the middle marker,
            // so it reads the same tuple as Influence.
            return connectionType switch
            {
                ConnectionType.Default => new ConnectorVisualProperties("line", "arrowclosed", "solid", string.Empty),
                ConnectionType.MessageFlow => new ConnectorVisualProperties("circle", "arrowEmpty", "dashed", string.Empty),
                ConnectionType.Association => new ConnectorVisualProperties("line", "arrowLine", "dotted", string.Empty),
                ConnectionType.Skewer => new ConnectorVisualProperties("line", "line", "thick", string.Empty, "skewer"),
                ConnectionType.DefaultSequenceFlow => new ConnectorVisualProperties("crossed", "arrowclosed", "solid", string.Empty),
                ConnectionType.ConditionalSequenceFlow => new ConnectorVisualProperties("rhomb", "arrowclosed", "solid", string.Empty),
                ConnectionType.Composition => new ConnectorVisualProperties("filledRhomb", "line", "solid", string.Empty),
                ConnectionType.Aggregation => new ConnectorVisualProperties("rhomb", "line", "solid", string.Empty),
                ConnectionType.Assignment => new ConnectorVisualProperties("filledCircle", "arrowclosed", "solid", string.Empty),
                ConnectionType.Realization => new ConnectorVisualProperties("line", "arrowEmpty", "dotted", string.Empty),
                ConnectionType.Serving => new ConnectorVisualProperties("line", "arrowLine", "solid", string.Empty),
                ConnectionType.Access => new ConnectorVisualProperties("line", "line", "dotted", string.Empty),
                ConnectionType.Influence => new ConnectorVisualProperties("line", "arrowLine", "dashed", string.Empty),
                ConnectionType.ArchimateAssociation => new ConnectorVisualProperties("line", "line", "solid", string.Empty),
                ConnectionType.Triggering => new ConnectorVisualProperties("line", "arrowclosed", "solid", string.Empty),
                ConnectionType.Flow => new ConnectorVisualProperties("line", "arrowclosed", "dashed", string.Empty),
                ConnectionType.Specialization => new ConnectorVisualProperties("line", "arrowEmpty", "solid", string.Empty),
                ConnectionType.UmlAssociation => new ConnectorVisualProperties("line", "line", "solid", string.Empty),
                ConnectionType.CommunicationPath => new ConnectorVisualProperties("line", "arrowRound", "solid", string.Empty),
                ConnectionType.Generalization => new ConnectorVisualProperties("line", "arrowSharp", "solid", string.Empty),
                ConnectionType.UmlRealization => new ConnectorVisualProperties("line", "arrowSharp", "dashed", string.Empty),
                ConnectionType.Dependency => new ConnectorVisualProperties("line", "arrowLine", "dashed", string.Empty),
                ConnectionType.Deployment => new ConnectorVisualProperties("line", "arrowLine", "dashed", "deploy"),
                ConnectionType.Manifestation => new ConnectorVisualProperties("line", "arrowLine", "dashed", "manifest"),
                ConnectionType.Delegate => new ConnectorVisualProperties("line", "arrowRound", "solid", string.Empty),
                ConnectionType.Assembled => new ConnectorVisualProperties("line", "line", "solid", "assembled"),
                ConnectionType.StraightFlow => new ConnectorVisualProperties("line", "arrowclosed", "dashed", string.Empty, "straight"),
                ConnectionType.InitiatingMessageFlowWithDecorator => new ConnectorVisualProperties("messageInitiating", "arrowEmpty", "dashed", string.Empty),
                ConnectionType.NonInitiatingMessageFlowWithDecorator => new ConnectorVisualProperties("messageReply", "arrowEmpty", "dashed", string.Empty),
                ConnectionType.DataStoreReference => new ConnectorVisualProperties("line", "arrowLine", "solid", string.Empty),
                _ => new ConnectorVisualProperties("line", "arrowclosed", "solid", string.Empty) 
            };
        }
    }
}
