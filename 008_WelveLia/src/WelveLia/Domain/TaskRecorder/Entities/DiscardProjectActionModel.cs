/*
 * Names a project log and a node, both optional Guids.
 */
using System;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class DiscardProjectActionModel
    {
        public Guid? TaskRecordProjectLogId { get; set; }
        public Guid? NodeId { get; set; }
    }
}
