/*
 * Generic hypothesis service over an EntityAiHypothesis entity type and a struct key for the
 * owning project. Generation, listing and creation use TKey, while every operation on a single
 * hypothesis takes a Guid ID whatever TKey is.
 */
using WelveLia.Application.DTOs.ProcessAnalysis;
using WelveLia.Domain.Common.Entities.Hypothesis;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Hypothesis;

public interface IBaseHypothesisService<TEntity, TKey>
    where TEntity : EntityAiHypothesis
    where TKey : struct, IEquatable<TKey>
{
    Task Generate(GenerateHypothesesDto<TKey> dto, CancellationToken cancellationToken);
    Task<List<HypothesisDto>> GetAllHypotheses(TKey projectId, string filter, CancellationToken cancellationToken);
    Task<HypothesisDto> GetHypothesisById(Guid id, CancellationToken cancellationToken);
    Task<HypothesisDto> CreateHypothesis(CreateHypothesisDto<TKey> dto, UserDto userDto, CancellationToken cancellationToken);
    Task UpdateHypothesis(Guid id, UpdateHypothesisDto dto, UserDto userDto, CancellationToken cancellationToken);
    Task DeleteHypothesis(Guid id, CancellationToken cancellationToken);
    Task ConfirmHypothesis(Guid id, CancellationToken cancellationToken);
    /// <summary>
    /// Both LLM calls take an LlmPrompt; one returns an approval response and the other a list of
    /// hypotheses.
    /// </summary>
    Task<HypothesisApprovalResponse> GetHypothesisApprovalFromLlm(LlmPrompt prompt, CancellationToken cancellationToken);
    Task<List<HypothesisDto>> GetHypothesesFromLlm(LlmPrompt prompt, CancellationToken cancellationToken);
}
