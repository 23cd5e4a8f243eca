namespace WelveLia.Shared.Constants;

/// <summary>
/// Правила корректности уровней для иерархических связей между картами.
/// </summary>
public static class MapHierarchyRules
{
    /// <summary>
    /// Проверяет корректность связи родительской карты и дочерней карты.
    /// </summary>
    public static bool IsValidChildLevel(string? parentNotation, byte parentLevel, byte childLevel)
    {
        // The child must sit exactly one level deeper, and parentNotation is not consulted. A
        // parent at level 255 admits no child, because the sum is computed as int.
        return childLevel == parentLevel + 1;
    }
}
