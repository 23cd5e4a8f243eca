/*
 * Kind of element that nodes in a notation can use: names, type and subtype, whether it is active
 * and whether it can hold children. It also links its node templates, markers, levels, drawing
 * styles and property templates. NotationId is nullable, so an element can exist without a
 * notation.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class NotationElement : ICachedResource
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string DisplayName { get; set; }

    public string Type { get; set; }

    public string SubType { get; set; }

    public bool IsActive { get; set; }

    public bool CanHaveChildren { get; set; }

    public List<NodeTemplate> NodeTemplates { get; set; }

    public int? NotationId { get; set; }

    public Notation Notation { get; set; }

    public List<NotationElementMarkerType> Markers { get; set; }

    public List<LevelSetting> LevelSettings { get; set; }

    public NotationElementStyles Styles { get; set; }

    // Шаблон свойств для создаваемой сущности выбранного типа  
    public List<PropertyTemplate> PropertyTemplates { get; set; }
}
