/*
 * Obsolete query settings that tie a property to a dynamic table, an optional additional field and
 * a list of dynamic fields, with flags for cascading and unlimited output.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

[Obsolete("Перешли на DataSetPropertyTemplate")]
public class QueryTemplate : ICachedResource
{
    [Key]
    public int Id { get; set; }

    public Guid? DynamicTableId { get; set; }

    public DynamicTable.DynamicTable DynamicTable { get; set; }

    public Guid? AdditionalFieldId { get; set; }

    public DynamicField AdditionalField { get; set; }

    public bool IsCascade { get; set; }

    public bool UnlimitedOutputValues { get; set; } = true;

    public List<DynamicField> DynamicFields { get; set; }

    [NotMapped]
    public List<string> DynamicFieldIds
    {
        get
        {
            // Computed, not stored. It returns an empty list when DynamicFields is null, skips
            // null entries and gives each field's id as a string, so two fields and one null yield
            // two strings.
            return DynamicFields == null
                ? []
                : DynamicFields
                .Where(x => x != null)
                .Select(x => x.Id.ToString())
                .ToList();
        }
    }
}
