/*
 * Configuration entity for a base value type: a required name, editor type and data type string,
 * an optional format and a category, each tied to one PropertyType.
 */
using WelveLia.Shared.Constants.BaseTypes;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class BaseType
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    [Required]
    public string Name { get; set; }
    [Required]
    public string EditorType { get; set; }
    [Required]
    public string DataType { get; set; }
    public string Format { get; set; } = string.Empty;

    /// <summary>
    /// Foreign key for PropertyType; the navigation is marked non-null with default! and is filled
    /// only when loaded.
    /// </summary>
    public int PropertyTypeId { get; set; }
    public PropertyType PropertyType { get; set; } = default!;

    public BaseTypeCategory Category { get; set; }
}
