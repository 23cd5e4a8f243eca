/*
 * Notation update with active flag, optional rules flag and optional per-level numbers.
 */
namespace WelveLia.ViewModels.Notation;

public record NotationUpdateRequest(
    bool IsActive,
    bool? IsRulesActive = null,
    int?[]? LevelNumbers = null);
