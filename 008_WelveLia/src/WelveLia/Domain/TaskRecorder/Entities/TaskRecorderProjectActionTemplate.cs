using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.ProcessModeling.Entities.MiningProcess;
using Action = WelveLia.Domain.ProcessModeling.Entities.MiningProcess.Action;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    /// <summary>
    /// One variant of an action with its own event list and optional cost in seconds.
    /// </summary>
    public class TaskRecorderProjectActionTemplate
    {
        [Key]
        public Guid Id { get; set; }
        
        public Guid ActionId { get; set; }

        public int? SecondsCost { get; set; }

        /// <summary>
        /// Not initialised, so Events is null until assigned or loaded.
        /// </summary>
        public List<TaskRecordProjectTaskTemplateEvent> Events { get; set; }

        /// <summary>
        /// Share (0-100) of the template's events whose mask is one of the given masks; 0 without events.
        /// </summary>
        public int GetMatchPercent(List<string> masks) =>
            Events == null || Events.Count == 0 ? 0 : Events.Count(e => masks.Contains(e.EventMask)) * 100 / Events.Count;
    }
}
