using System;
using System.Collections.Generic;
using WelveLia.SerializationTypes;

namespace WelveLia.ViewModels.Audit;

/// <summary>
/// Модель представления записи системы
/// </summary>
public class SecurityAuditViewModel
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
    /// Идентификатор категории важности
    /// </summary>
    public string ImportanceLevel { get; set; }

    /// <summary>
    /// Адрес хоста
    /// </summary>
    public string HostAddress { get; set; }

    /// <summary>
    /// Имя хоста
    /// </summary>
    public string HostName { get; set; }

    /// <summary>
    /// Массив с {id,name} объекта авторизации
    /// </summary>
    public string OperationSubject { get; set; }

    /// <summary>
    /// Объект операции
    /// </summary>
    public string OperationObject { get; set; }

    /// <summary>
    /// Имя объекта операции
    /// </summary>
    public string OperationObjectName { get; set; }

    /// <summary>
    /// Адрес объекта авторизации
    /// </summary>
    public string OperationSubjectAddress { get; set; }

    /// <summary>
    /// Адрес объекта операции
    /// </summary>
    public string OperationObjectAddress { get; set; }

    /// <summary>
    /// Параметры
    /// </summary>
    public List<ChangedParameterRecord> Parameters { get; set; }

    /// <summary>
    /// Результат операции
    /// </summary>
    public string OperationResult { get; set; }

    /// <summary>
    /// Сообщение сервиса
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Производитель
    /// </summary>
    public string Vendor { get; set; }

    /// <summary>
    /// Продукт
    /// </summary>
    public string Product { get; set; }
}
