/*
 * Input model for creating a task record series. It is checked by data annotations and supplies
 * its Id as the resource id for IResourceRequest.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.TaskRecorder.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace WelveLia.Models.EVVIVIOTaskRecorder
{
    public class CreateTaskRecordSeriesModel : IResourceRequest
    {
        public int Id { get; set; }

        [Required]
        public string Title { get; set; }

        public string Description { get; set; }
        [Required]
        public string AutorMail { get; set; }
        public string DeadLine { get; set; }

        /// <summary>
        /// Values of 0 or below fail validation, so the default of 0 means a count must be
        /// supplied.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int SeriesCount { get; set; }

        public List<TaskRecorder> Recorders { get; set; }

        public List<int> RecorderIds { get; set; }


        public Guid? RecordedProcessId { get; set; }

        /// <summary>
        /// Id is an int, so a model whose Id was never set yields "0".
        /// </summary>
        public string GetResourceId() => Id.ToString();
    }

}
