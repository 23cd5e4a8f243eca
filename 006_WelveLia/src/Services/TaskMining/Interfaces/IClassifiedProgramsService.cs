/*
 * Keeps classified programs: lists them and adds them, and runs AI classification either directly
 * or as an enqueued job that can be checked for and cancelled synchronously.
 */
using GPT.Core.Models;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IClassifiedProgramsService
{
    void EnqueueClassifyPrograms();
    Task<List<ClassifiedProgramDto>> GetAllClassifiedProgramsAsync(CancellationToken cancellationToken = default);
    Task AddClassifiedProgramsAsync(
        AddClassifiedProgramsRequest programsWithSearchOptions,
        CancellationToken cancellationToken = default);

    Task ClassifyProgramsWithAi(CancellationToken cancellationToken);
    bool HasClassificationJob();
    bool CancelClassificationJob();
}
