using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Объект-контейнер для хранения информации о возможно возникающем нарушении правил при импорте данных в набор данных
/// </summary>
public class ViolationRule
{
    /// <summary>
    /// Псевдоним (alias) свойства объекта, для которого действует правило
    /// </summary>
    public string? FieldAlias { get; init; }

    /// <summary>
    /// Айди записи в файле импорта, к которой относится правило
    /// </summary>
    public object? RowId { get; init; }

    /// <summary>
    /// Текст описания нарушения с плейсхолдерами
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Параметры сообщения
    /// </summary>
    public object[] MessageValues { get; init; } = [];

    /// <summary>
    /// Тип нарушения правила
    /// </summary>
    public ViolationRuleTypes? Type { get; init; }

    /// <summary>
    /// Тип ошибки
    /// </summary>
    public ViolationRuleErrorTypes ErrorType { get; init; }
}
