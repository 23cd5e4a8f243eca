/*
 * One markup change: a type string, an untyped payload and its creation time.
 */
using System;
using System.Text.Json;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class SaveMarkupChangesModel
    {
        public string Type { get; set; }
        public object Payload { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
