/*
 * Maps one property template to an optional data set field within a DataSetObjectSource, with its
 * own enable flag.
 */
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

/// <summary>
/// Представляет массив свойств таблица объекта схемы.
/// </summary>
public class DataSetObjectSourcePropertyMapping
{
    public Guid Id { get; set; }

    public Guid DataSetObjectSourceId { get; set; }
    public DataSetObjectSource DataSetObjectSource { get; set; } = null!;

    public int PropertyTemplateId { get; set; }
    public PropertyTemplate PropertyTemplate { get; set; } = null!;

    /// <summary>
    /// Nullable, so a mapping can name a property template with no field bound yet.
    /// </summary>
    public Guid? DataSetFieldId { get; set; }
    public DataSetField? DataSetField { get; set; } = null!;

    public bool IsEnabled { get; set; }
}
