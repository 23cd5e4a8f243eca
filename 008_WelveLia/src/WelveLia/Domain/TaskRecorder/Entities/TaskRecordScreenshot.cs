/*
 * Stores one screenshot's raw bytes under a Guid key.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class TaskRecordScreenshot
    {
        [Key]
        public Guid Id { get; set; }
        public byte[] Bytes { get; set; }
    }
}
