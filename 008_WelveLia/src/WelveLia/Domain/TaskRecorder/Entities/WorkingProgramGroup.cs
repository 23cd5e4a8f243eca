/*
 * A named group keyed by a Guid; each program references at most one group.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class WorkingProgramGroup
    {
        [Key]
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<WorkingProgram>? Programs { get; set; }
    }
}
