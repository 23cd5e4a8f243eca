/*
 * Request data for creating a project action: the project log, start and end nodes and events,
 * optional events and parameters, an existing action or template id, a new action id and a name.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class CreateProjectActionModel
    {

        public Guid? TaskRecordProjectLogId { get; set; }
        public Guid? StartTaskNodeId { get; set; }
        public Guid? EndTaskNodeId { get; set; }
        public Guid? StartTaskEventId { get; set; }
        public Guid? EndTaskEventId { get; set; }
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check.
        /// </summary>
        public List<Guid> OptionalEvents { get; set; } = [];
        public List<string> OptionalParams { get; set; } = [];
        public Guid? ExistActionId { get; set; }
        public Guid? ExistActionTemplateId { get; set; }
        public Guid? NewActionId { get; set; }
        public string? Name { get; set; }
    }
}
