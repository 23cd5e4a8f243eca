/*
 * Declares nested data types for the export service: an event-log row, a step node linked to its
 * parents and next steps, a flat step item tagged with a variant number, and a context holding a
 * set of action ids. These types hold state only and do no work of their own.
 */
using GPT.Core.Models;
using Mapster;
using Microsoft.EntityFrameworkCore;
using WelveLia.ChromiumCore;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.Identity.Enums;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.TaskRecorder.Constants;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.TaskMining;
using WelveLia.ViewModels.TaskRecorder;
using System.IO.Compression;
using NReco.Csv;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderExportService : ITaskRecorderExportService
    {
        /// <summary>
        /// Positional record, so two rows with equal field values compare equal.
        /// </summary>
        record EventLog(string CaseId, string StatusName, string ChildStatusName, DateTime Start, DateTime End, string RecorderName);

        #region Export reachabilitygraph

        // Шаг из графа
        public class StepNode
        {
            public Guid ActionId { get; set; }
            public string ActionName { get; set; }
            /// Количество входящих рёбер (количество уникальных родителей)
            public int InDegree => Parents.Count;
            /// <summary>
            /// Get-only lists filled by callers; adding a node to one list does not add the reverse
            /// link to the other.
            /// </summary>
            public List<StepNode> NextSteps { get; } = new List<StepNode>();
            /// <summary>
            /// InDegree counts entries here, so a parent added twice counts as two.
            /// </summary>
            public List<StepNode> Parents { get; } = new List<StepNode>();
        }
        public class FlatStepItem
        {
            public Guid ActionId { get; set; }
            public string ActionName { get; set; }
            public int VariantNumber { get; set; }
        }

        public class DocumentContext
        {
            /// <summary>
            /// HashSet.Add returns false for an id already present, so callers can use it to skip
            /// actions seen before.
            /// </summary>
            public HashSet<Guid> ProcessedActions = new HashSet<Guid>();
        }

        #endregion
    }
}
