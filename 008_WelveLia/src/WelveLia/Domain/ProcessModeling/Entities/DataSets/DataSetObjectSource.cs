/*
 * Auditable record that enables a data set as an object source and owns its notation-element
 * entries and property mappings. Both lists start empty.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

/// <summary>
/// Представляет набор данных таблицы обьектов набора данных
/// </summary>
public class DataSetObjectSource : IAuditableEntity
{
    public Guid Id { get; set; }

    public Guid DataSetId { get; set; }
    public DataSet DataSet { get; set; } = null!;

    public bool IsEnabled { get; set; }

    public List<DataSetObjectSourceNotationElement> NotationElements { get; set; } = [];
    public List<DataSetObjectSourcePropertyMapping> PropertyMappings { get; set; } = [];

    public Guid CreatedBy { get; set; }
    /// <summary>
    /// Defaults to the current UTC time at construction; LastModifiedOn stays null until it is set.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    public Guid LastModifiedBy { get; set; }
    public DateTime? LastModifiedOn { get; set; }
}
