using System.ComponentModel;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

/// <summary>
/// Описание выходной нотации.
/// </summary>
public record ExportNotation
{
    /// <summary>
    /// Имя нотации.
    /// </summary>
    [XmlAttribute("name")]
    public string Name { get; set; }
    
    /// <summary>
    /// Включение или отключение нотации.
    /// </summary>
    [XmlAttribute("isActive")]
    [DefaultValue(true)]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Элементы нотации.
    /// </summary>
    [XmlElement("element")]
    public List<ExportNotationElement> Elements { get; set; }
}

/// <summary>
/// Элемент выходной нотации.
/// </summary>
public class ExportNotationElement
{
    /// <summary>
    /// Имя элемента нотации.
    /// </summary>
    [XmlAttribute("name")]
    public string Name { get; set; }
    
    /// <summary>
    /// Включение или отключение элемента нотации.
    /// </summary>
    [XmlAttribute("isActive")]
    [DefaultValue(true)]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Отображаемое имя элемента нотации.
    /// </summary>
    [XmlAttribute("displayName")]
    public string DisplayName { get; set; }

    /// <summary>
    /// Тип элемента нотации (событие, операция, объединение и т.д.)
    /// </summary>
    [XmlAttribute("type")]
    [DefaultValue("")]
    public string Type { get; set; }
    
    /// <summary>
    /// Подтип элемента нотации (граница, процесс без декомпозиции и т.д.)
    /// </summary>
    [XmlAttribute("subType")]
    [DefaultValue("")]
    public string SubType { get; set; }

    /// <summary>
    /// Является ли данный элемент контейнером для других элементов
    /// </summary>
    [XmlAttribute("canHaveChildren")]
    [DefaultValue(false)]
    public bool CanHaveChildren { get; set; }
}
