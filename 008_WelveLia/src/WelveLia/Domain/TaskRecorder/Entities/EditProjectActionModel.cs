/*
 * Extends the create model with a node id, as text and as a parsed Guid.
 */
using System;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class EditProjectActionModel : CreateProjectActionModel
    {
        public string? NodeId { get; set; }
        public Guid? ParsedNodeId { get; set; }
    }
}
