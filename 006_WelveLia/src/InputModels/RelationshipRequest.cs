/*
 * Describes a relation from a left field to a field in another data set, read from snake_case JSON
 * names.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WelveLia.InputModels;

public class RelationshipRequest
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// JsonPropertyName makes System.Text.Json bind left_field_id rather than the property name.
    /// </summary>
    [Required]
    [JsonPropertyName("left_field_id")]
    public Guid LeftFieldId { get; set; }

    [JsonPropertyName("left_binded_field_ids")]
    public IEnumerable<Guid>? LeftBindedFieldIds { get; set; }

    [Required]
    [JsonPropertyName("right_dataset_id")]
    public Guid RightDataSetId { get; set; }

    [Required]
    [JsonPropertyName("right_field_id")]
    public Guid RightFieldId { get; set; }

    [Required]
    [JsonPropertyName("relation_type")]
    public int RelationType { get; set; }
}
