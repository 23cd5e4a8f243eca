namespace WelveLia.AI.Models.Memory;

/// <summary>
/// Запись в памяти с возможностью хранения в зашифрованном виде.
/// </summary>
public class PersonalMemoryEntry
{
    /// <summary>
    /// Уникальный идентификатор записи
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Идентификатор пользователя, владельца записи
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Категория памяти
    /// </summary>
    public MemoryCategory Category { get; set; }

    /// <summary>
    /// Содержимое записи (для чтения агентом)
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Зашифрованное представление содержимого для приватного хранения
    /// </summary>
    public string EncryptedContent { get; set; } = string.Empty;

    /// <summary>
    /// Метаданные записи
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = [];

    /// <summary>
    /// Дата создания записи
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Дата последнего обновления записи
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
