/*
 * Records how a process is classified within a department: category, name, description, a
 * productive flag and a search option.
 */
using System.ComponentModel.DataAnnotations;

using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class ClassifiedProgram
{
    public int Index { get; set; }
    public string ProcessName { get; set; }
    public string DepartmentId { get; set; }
    public string Department { get; set; }
    public string Category { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsProductive { get; set; }
    public ProgramsSearchOptionsType ProgramSearchOption { get; set; }

    /// <summary>
    /// A fresh Guid on each construction, so a new instance has a key before it is saved.
    /// </summary>
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
}
