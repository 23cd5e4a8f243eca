/*
 * Describes a process map that is exchanged as XML under a Map root and as JSON through a
 * documented API. Name and the paper settings appear only in XML, while Comments and IsEmpty are
 * left out of XML. Nodes, connectors and org-structure properties serialize as repeated child
 * elements with no wrapper element. Because this is a record, its generated equality compares
 * these lists by reference, not by content.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.PmmCore.Schema;

[XmlRoot("Map")]
public record ExportMap : IExportMapPaperInfo
{
    [JsonIgnore]
    [XmlAttribute("name")]
    public string? Name { get; set; }
    
    [XmlAttribute("notation")]
    [Required]
    [SwaggerSchema("Название нотации, используемой для элементов карты процессов. Примеры нотаций включают 'bpmn' (Business Process Model and Notation), 'dragon', 'workflow', 'epc' (Event-driven Process Chain), и 'vad'.")]
    public string? Notation { get; set; }
    
    [XmlAttribute("notationVariant")]
    [SwaggerSchema("Вариант нотации. Для C4: 'context', 'container', 'component'. Для остальных нотаций — null.")]
    public string? NotationVariant { get; set; }

    [XmlAttribute("parentProcessId")]
    [SwaggerSchema("Уникальный идентификатор родительской карты процессов, если такая имеется. Используется для организации иерархии процессов.")]
    public string? ParentNodeId { get; set; }

    [XmlElement("node")]
    [SwaggerSchema("Список элементов, составляющих карту процессов. Каждый элемент описывает шаг в бизнес-процессе.")]
    public List<ExportNode>? Nodes { get; set; }

    [XmlElement("connector")]
    [SwaggerSchema("Список соединителей, связывающих элементы на карте процессов, что позволяет определить поток выполнения бизнес-процесса.")]
    public List<ExportConnector>? Connectors { get; set; }

    [XmlElement("orgStructProperties")]
    [SwaggerSchema("Список свойств из организационной штатной структуры")]
    public List<ExportOrgStructProperties>? OrgStructProperties { get; set; }

    /// <summary>
    /// Starts as true, and DefaultValue(true) lets XmlSerializer skip writing the attribute while
    /// it stays true. When the attribute is missing on reading, the initializer's true stays in
    /// place.
    /// </summary>
    [XmlAttribute("paperEnabled")]
    [JsonIgnore]
    [DefaultValue(true)]
    public bool PaperEnabled { get; set; } = true;
    
    [XmlAttribute("paperType")] 
    [JsonIgnore] 
    public int PaperType { get; set; }

    [XmlIgnore]
    public ExportComment[] Comments { get; set; }
    
    /// <summary>
    /// Дополнительное поле указывающее, что файл экпорта является пустым.
    /// </summary>
    [XmlIgnore]
    public bool IsEmpty => (Nodes is null or { Count: 0 }) && (Connectors is null or { Count: 0 });
}
