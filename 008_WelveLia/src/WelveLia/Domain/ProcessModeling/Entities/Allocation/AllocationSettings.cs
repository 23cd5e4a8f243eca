using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Allocation;

/// <summary>
/// Глобальные настройки распределения ФОТ из схемы по орг.структуре
/// </summary>
public class AllocationSettings
{
    /// <summary>
    /// MinProcessLevelNumber and Coefficient are required, so initializers must set them despite
    /// their defaults of 1 and 1.0. Id is generated on construction.
    /// </summary>
    public Guid Id { get; protected init; } = Guid.NewGuid();

    /// <summary>
    /// Формат входных данных схемы
    /// </summary>
    public required AllocationInputFormat InputFormat { get; set; }

    /// <summary>
    /// Минимальный уровень процессного дерева, с которого включается в расчёт
    /// </summary>
    public required int MinProcessLevelNumber { get; set; } = 1;

    public Guid? BaseFtePropertyFieldId { get; set; }

    public DataSetField? BaseFtePropertyField { get; set; }

    /// <summary>
    /// Коэффициент корректировки ФОТ
    /// </summary>
    public required decimal Coefficient { get; set; } = 1.0M;
}
