using System.Collections.Frozen;

namespace WelveLia.Shared.Constants;

/// <summary>
/// Допустимые варианты (variants) для нотаций. Для C4 вариант обязателен и должен
/// быть одним из: context, container, component.
/// </summary>
public static class NotationVariants
{
    public const string C4Context = "context";
    public const string C4Container = "container";
    public const string C4Component = "component";

    private static readonly FrozenSet<string> C4Variants =
    [
        C4Context, C4Container, C4Component
    ];

    /// <summary>
    /// Any notation other than exactly "c4", including unknown names, gets the shared empty set.
    /// </summary>
    public static IReadOnlySet<string> GetValidVariants(string notation) => notation switch
    {
        "c4" => C4Variants,
        _ => FrozenSet<string>.Empty
    };

    /// <summary>
    /// The comparison is ordinal and case-sensitive: "C4" does not require a variant, so
    /// IsValid("C4", null) is true.
    /// </summary>
    public static bool RequiresVariant(string notation) => notation == "c4";

    /// <summary>
    /// Для нотаций, требующих variant, он должен быть одним из допустимых;
    /// для остальных нотаций variant должен отсутствовать.
    /// </summary>
    public static bool IsValid(string notation, string? variant)
    {
        if (RequiresVariant(notation))
            return variant is not null && GetValidVariants(notation).Contains(variant);
        return variant is null;
    }
}
