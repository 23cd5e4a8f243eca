/*
 * Declares notation operations: listing all notations with their elements, updating a notation's
 * settings and enabled levels by int id, and reading a rule matrix by notation name.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.ViewModels.Notation;

namespace WelveLia.Services.Interfaces;

public interface INotationService : IScopedService
{
    Task<IEnumerable<NotationViewModel>> GetAllWithElements();

    Task UpdateNotationSettings(int notationId, NotationUpdateRequest model,
        CancellationToken cancellationToken = default);
    Task UpdateNotationEnabledLevels(int notationId, int[] enabledLevelIds,
    CancellationToken cancellationToken = default);
    Task<NotationRuleMatrixViewModel> GetNotationMatrixRules(string notationName, CancellationToken ct);
}
