/*
 * Two plain holders of values that may be missing: integer ids of notation elements, and node
 * templates.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class NotationElementIds
    {
        public int? SuperProcessElementId { get; set; }
        public int? StartElementId { get; set; }
        public int? EndElementId { get; set; }
        public int? TaskElementId { get; set; }
        public int? IfElementId { get; set; }
    }
    /// <summary>
    /// Node templates for start, end, gateway and task nodes, each null until assigned.
    /// </summary>
    public class BpmnDiagramNodeTemplates
    {
        public NodeTemplate? StartNodeTemplate { get; set; }
        public NodeTemplate? EndNodeTemplate { get; set; }
        public NodeTemplate? GatewayNodeTemplate { get; set; }
        public NodeTemplate? TaskNodeTemplate { get; set; }
    }
}
