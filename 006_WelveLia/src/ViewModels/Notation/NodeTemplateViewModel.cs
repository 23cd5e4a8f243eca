namespace WelveLia.ViewModels.Notation;

/// <summary>
/// Модель количества разрешенных уровней для узла
/// </summary>
public class NodeTemplateViewModel
{
    public int Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// This holds one flag per level; null and an empty list are distinct values.
    /// </summary>
    public List<bool>? Levels { get; set; }
}
