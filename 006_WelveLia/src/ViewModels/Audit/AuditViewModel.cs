using System;

namespace WelveLia.ViewModels.Audit;

/// <summary>
/// Модель представления записи журнала аудита
/// </summary>
public class AuditViewModel
{
    /// <summary>
    /// Фамилия имя пользователя
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Время действия
    /// </summary>
    public DateTime ActionTime { get; set; }

    /// <summary>
    /// Раздел
    /// </summary>
    public string Section { get; set; }

    /// <summary>
    /// Идентификатор сущности
    /// </summary>
    public string EntityId { get; set; }

    /// <summary>
    /// Наименование сущности
    /// </summary>
    public string EntityName { get; set; }

    /// <summary>
    /// Время окончания действия
    /// </summary>
    public DateTime? ExitTime { get; set; }

    /// <summary>
    /// Время сессии
    /// </summary>
    public double? SessionTime { get; set; }
}
