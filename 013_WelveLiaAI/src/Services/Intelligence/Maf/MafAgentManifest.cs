/*
 * Holds immutable metadata for one agent factory: required title, description, category and
 * minimum model tier, plus trigger and entry point lists that default to empty rather than null.
 */
namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Декларативная часть фабрики: метаданные для dispatch и регистрации.
/// </summary>
public sealed record MafAgentManifest
{
    public required string Title { get; init; }

    public required string Description { get; init; }

    public required MafAgentCategory Category { get; init; }

    public required MafModelTier MinModelTier { get; init; }

    public IReadOnlyList<string> Triggers { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> EntryPoints { get; init; } = Array.Empty<string>();
}
