namespace WelveLia.ViewModels.Notation;

/// <summary>
///     Модель для активации / деактивации элемента
/// </summary>
public class NotationElementUpdateRequest
{
    public int Id { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// This is nullable, unlike Id and IsActive, which default to 0 and false when absent.
    /// </summary>
    public int? LevelNumber { get; set; }
}
