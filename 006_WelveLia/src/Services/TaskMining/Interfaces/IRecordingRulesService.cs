/*
 * Creates, reads, updates, enables or disables, and deletes recording rules, and also reads a
 * recorder filter and a rule structure.
 */
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IRecordingRulesService
{
    Task<RecorderFilterDto> GetRecordersFilter();
    /// <summary>
    /// Synchronous, yet it takes a cancellation token.
    /// </summary>
    RecordingRuleStructureDto GetStructure(CancellationToken cancellationToken);
    Task<Guid> CreateRule(CreateRecordingRuleDto request, CancellationToken cancellationToken);
    Task<List<RecordingRuleInfoDto>> GetRules(CancellationToken cancellationToken);
    Task<RecordingRuleDetailDto> GetRuleById(Guid id, CancellationToken cancellationToken);
    /// <summary>
    /// Reuses CreateRecordingRuleDto, so create and update carry the same fields; enabling is set
    /// separately through UpdateRuleStatus.
    /// </summary>
    Task UpdateRule(Guid id, CreateRecordingRuleDto request, CancellationToken cancellationToken);
    Task UpdateRuleStatus(Guid id, bool enable, CancellationToken cancellationToken);
    Task DeleteRule(Guid id, CancellationToken cancellationToken);
}
