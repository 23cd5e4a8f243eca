using GPT.Core.Models;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IAiClassificationService
{
    /// <summary>
    /// Maps user events onto the given action names.
    /// </summary>
    public Task<List<UserActionDto>> ClassifyEventsOnActions(List<UserEventDto> userEvents, List<string> actions,
        CancellationToken cancellationToken);

    public Task<IReadOnlyList<ProjectSystemDto>> GetProgramsDescription(
        List<string> projectSystems,
        CancellationToken cancellationToken = default);


    /// <summary>
    /// Each value is an IOrderedEnumerable. Ordering is applied lazily, so every enumeration runs
    /// the sort again unless the caller materializes it.
    /// </summary>
    public Task<ClassificationProcessResult> ClassifyActionsAndProcess(
        Dictionary<Guid, IOrderedEnumerable<TaskRecorderProjectLogEvent>> actions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Classifies programs gathered from events; the token is required.
    /// </summary>
    public Task<IReadOnlyList<ClassifiedProgramDto>> ClassifyPrograms(
        IReadOnlyList<ProgramFromEvents> programs,
        CancellationToken cancellationToken);

    /// <summary>
    /// Queues the log's classification as a background job (jobId: the BackgroundJob row that asks for it).
    /// </summary>
    public Task QueueClassification(TaskRecorderProjectLog log, Guid jobId);

    /// <summary>
    /// Classifies the log's events on the project's action names, writes the actions to the log and marks it.
    /// </summary>
    public Task ClassifyLog(Guid logId, CancellationToken cancellationToken);
}
