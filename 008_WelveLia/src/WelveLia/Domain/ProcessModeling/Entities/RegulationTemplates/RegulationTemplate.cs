/*
 * Stores a named regulation template, with a 2000-character limit on the name, an optional
 * description, a content string, an optional style file reference and creation and update stamps.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.RegulationTemplates;

public class RegulationTemplate
{
    [Key]
    public Guid Id { get; set; }

    [Required, MaxLength(2000)]
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Defaults to "{}" so a new template holds an empty object literal rather than an empty
    /// string.
    /// </summary>
    public string Content { get; set; } = "{}";

    /// <summary>
    /// The style file id and its 255-character name are separate nullable fields, so either can be
    /// set without the other.
    /// </summary>
    public Guid? StyleFileId { get; set; }

    [MaxLength(255)]
    public string? StyleFileName { get; set; }

    public Guid CreatedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
