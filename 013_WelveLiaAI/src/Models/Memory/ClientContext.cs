namespace WelveLia.AI.Models.Memory;

/// <summary>
/// Структуризованный контекст клиента/компании для адаптивного консалтинга
/// </summary>
public class ClientContext
{
    /// <summary>
    /// Уникальный идентификатор клиента
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Идентификатор менеджера, ведущего клиента
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Отрасль клиента (например: Retail, Manufacturing, Healthcare)
    /// </summary>
    public string? Industry { get; set; }

    /// <summary>
    /// Размер компании (S/M/L/Enterprise)
    /// </summary>
    public string? CompanySize { get; set; }

    /// <summary>
    /// Системы ERP, используемые в организации (1С, SAP, Microsoft Dynamics)
    /// </summary>
    public string? ErpSystems { get; set; }

    /// <summary>
    /// Зрелость процессов по модели CMMI (1-5)
    /// </summary>
    public int ProcessMaturity { get; set; } = 1;

    /// <summary>
    /// Лицензированные модули
    /// </summary>
    public List<string> LicensedModules { get; set; } = [];

    /// <summary>
    /// Должность контакта клиента (CEO, CTO, Process Owner, Аналитик)
    /// </summary>
    public string? Role { get; set; }

    /// <summary>
    /// Функция или подразделение компании
    /// </summary>
    public string? Function { get; set; }

    /// <summary>
    /// Уровень вовлеченности
    /// </summary>
    public int EngagementLevel { get; set; }

    /// <summary>
    /// Глубина коммуникации (executive/professional/detailed)
    /// </summary>
    public string CommunicationDepth { get; set; } = "professional";

    /// <summary>
    /// Список доступных данных
    /// </summary>
    public List<string> DataAvailable { get; set; } = [];

    /// <summary>
    /// Список отсутствующих данных
    /// </summary>
    public List<string> DataMissing { get; set; } = [];

    /// <summary>
    /// Дата создания записи о контексте
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Дата последнего обновления контекста
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
