using System;
using System.Collections.Generic;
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
    }
}
