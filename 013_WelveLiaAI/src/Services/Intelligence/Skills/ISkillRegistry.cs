/*
 * Looks up intelligence skills, either those available in a given context or one by id, which may
 * come back null.
 */
namespace WelveLia.AI.Services.Intelligence.Skills;

public interface ISkillRegistry
{
    Task<IReadOnlyList<IntelligenceSkill>> GetAvailableSkillsAsync(SkillContext context, CancellationToken cancellationToken = default);
    Task<IntelligenceSkill?> GetByIdAsync(string skillId, CancellationToken cancellationToken = default);
}
