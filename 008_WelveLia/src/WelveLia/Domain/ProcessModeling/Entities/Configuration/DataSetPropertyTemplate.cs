using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

/// <summary>
/// Binds a property template to a dataset, optionally through an additional field of that dataset.
/// </summary>
public class DataSetPropertyTemplate
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// Plain id with no navigation here; DataSet is required when the object is created.
    /// </summary>
    public int PropertyTemplateId { get; set; }
    public Guid DataSetId { get; set; }
    public required DataSet DataSet { get; set; }
    public Guid? AdditionalFieldId { get; set; }
    public DataSetField? AdditionalField { get; set; }
    /// <summary>
    /// False by default, while all three display flags below default to true.
    /// </summary>
    public bool IsCascade { get; set; }
    
    /// <summary>
    /// Когда false - набор данных может хранить лишь одно значение.
    /// В таком случае, в случае добавления новых, перезаписываться старые значения
    /// Когда true (настройка по умолчанию) - набор данных может хранить множество значений 
    /// </summary>
    public bool UnlimitedOutputValues { get; set; } = true;

    /// <summary>
    /// Выводятся ли наименования столбцов с именем основного набора данных(к которому применяется свойство).
    /// </summary>
    public bool ShowMainColumnTitle { get; set; } = true;

    /// <summary>
    /// Выводятся ли наименования столбцов с именем дополнительного набора данных(к которому применяется свойство).
    /// </summary>
    public bool ShowAdditionalColumnTitle { get; set; } = true;
}
