/*
 * A program identified by its process name, with an original name, a search option, a URL flag, a
 * display name, a description and a creation date.
 */
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities
{
    public class WorkingProgram
    {
        [Key]
        public int Id { get; set; }
        public string ProcessName { get; set; }
        public string? OriginalProcessName { get; set; }
        public ProgramsSearchOptionsType ProgramSearchOption { get; set; }
        public bool IsUrl { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Departments and WorkingProgramDepartment.Programs point at each other, forming a
        /// many-to-many link; Group is a single optional group.
        /// </summary>
        public List<WorkingProgramDepartment>? Departments { get; set; }

        public WorkingProgramGroup? Group { get; set; }
    }
}
