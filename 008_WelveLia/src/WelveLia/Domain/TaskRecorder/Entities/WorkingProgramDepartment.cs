/*
 * A department keyed by a string id, with a name and its linked working programs.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class WorkingProgramDepartment
    {
        [Key]
        public string Id { get; set; }
        public string? Name { get; set; }

        public List<WorkingProgram>? Programs { get; set; }
    }
}
