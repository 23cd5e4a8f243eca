/*
 * Creates, lists, reads, edits and deletes automation candidates, which are addressed by a Guid
 * once created. It also reads their records and the events of each record, and can set which event
 * ids are hidden.
 */
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Dtos;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IAutomationCandidateService
{
    /// <summary>
    /// selectedVariants holds one inner list of strings per variant; the source is named by
    /// sourceKind, localId and department.
    /// </summary>
    Task<Guid> CreateAsync(
        AutomationCandidateSourceKind sourceKind,
        int localId,
        string department,
        IReadOnlyList<IReadOnlyList<string>> selectedVariants,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<AutomationCandidateListItemDto>> GetListAsync(string search, UserDto user,
        CancellationToken cancellationToken);
    Task<AutomationCandidateDetailsDto> GetDetailsAsync(Guid candidateId, CancellationToken cancellationToken);

    Task UpdateAsync(Guid candidateId, string name, string description, CancellationToken cancellationToken);

    Task DeleteAsync(Guid candidateId, CancellationToken cancellationToken);

    /// <summary>
    /// Looks up a candidate by sourceKind and localId only, without department; the Guid is
    /// nullable, so callers must handle null.
    /// </summary>
    Task<Guid?> FindBySourceAsync(
        AutomationCandidateSourceKind sourceKind,
        int localId,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<AutomationCandidateRecordDto>> GetRecordsAsync(
        Guid candidateId,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<AutomationCandidateEventDto>> GetRecordEventsAsync(
        Guid candidateId,
        int recordId,
        CancellationToken cancellationToken);

    Task SetHiddenEventsAsync(
        Guid candidateId,
        int recordId,
        IReadOnlyCollection<int> eventIds,
        CancellationToken cancellationToken);
}
