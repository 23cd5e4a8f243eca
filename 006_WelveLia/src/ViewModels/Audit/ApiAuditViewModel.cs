using System;


namespace WelveLia.ViewModels.Audit;

/// <summary>
/// Модель представления записи системы
/// </summary>
public class ApiAuditViewModel
{
    /// <summary>
    /// Время действия
    /// </summary>
    public DateTime ActionTime { get; set; }

    /// <summary>
    /// Идентификатор действия
    /// </summary>
    public int ActionId { get; set; }
    
    /// <summary>
    /// Техническое наименование действия
    /// </summary>
    public string Action { get; set; }

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Объект операции (объект из API)
    /// </summary>
    public string OperationObject { get; set; }

    /// <summary>
    /// Параметры (URL-запроса)
    /// </summary>
    public string OperationObjectParams { get; set; }

    /// <summary>
    /// Идентификатор объекта операции
    /// </summary>
    public string OperationObjectId { get; set; }

    /// <summary>
    /// Время ответа
    /// </summary>
    public TimeSpan ResponseTime { get; set; }

    /// <summary>
    /// Результат операции
    /// </summary>
    public string OperationResult { get; set; }

    /// <summary>
    /// Сообщение сервиса
    /// </summary>
    public string Message { get; set; }
}
