/*
 * Init-only data holding an average duration log and the project's recorder actions.
 */
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Services.TaskMining.Markup;

    public class MarkupByActionProjectData
    {
        public double AverageDurationLog { get; init; }
        /// <summary>
        /// The null! default only silences nullability warnings, so callers must set Actions in the
        /// initializer.
        /// </summary>
        public List<TaskRecorderProjectAction> Actions { get; init; } = null!;
    }
