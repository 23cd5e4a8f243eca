/*
 * Template for a kind of node: its layout type and property templates, an optional form shape,
 * level and notation element, and paper settings. Name and the two activation flags are obsolete.
 */
using WelveLia.Domain.Common.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class NodeTemplate : ICachedResource
{
    [Key]
    public int Id { get; set; }

    [Obsolete] [Required] public string Name { get; set; }

    [Obsolete("Параметр перенесен в NotationElement")]
    public bool IsChildNodesActivated { get; set; } = false;

    [Obsolete("Не используется")] public bool IsPropertiesActivated { get; set; }

    public int LayoutType { get; set; }

    public List<PropertyTemplate> PropertyTemplates { get; set; }

    public int? NodeFormTemplateId { get; set; }

    public NodeFormTemplate NodeFormTemplate { get; set; }

    public int? LevelId { get; set; }

    public LevelSetting Level { get; set; }

    public int? NotationElementId { get; set; }

    public NotationElement NotationElement { get; set; }

    /// <summary>
    /// Both paper fields are nullable but start as 0 and true on new instances, so they are null
    /// only when stored or set that way.
    /// </summary>
    public int? PaperType { get; set; } = 0;

    public bool? PaperEnabled { get; set; } = true;
}
