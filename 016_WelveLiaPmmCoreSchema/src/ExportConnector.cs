using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using WelveLia.PmmCore.Schema.Attributes;
using Swashbuckle.AspNetCore.Annotations;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

/// <summary>
/// Only Id, Type, LineStyle, the node ids, the anchors, Text and the point indexes reach JSON.
/// Waypoints, label position, colors, markers and font flags exist only in the XML form.
/// </summary>
public class ExportConnector
{ 
    /// <summary>
    /// Конструктор
    /// </summary>
    public ExportConnector()
    { }

    /// <summary>
    /// Уникальный идентификатор коннектора
    /// </summary>
    [XmlAttribute("id")]
    [SwaggerSchema("Уникальный идентификатор коннектора")]
    [Required]
    public required Guid Id { get; set; }
    
    /// <summary>
    /// Тип соединения
    /// </summary>
    /// <value>
    /// straight - прямая линия,
    /// smoothstep - линия со сглаженными углами
    /// step - линия со сгущенными углами
    /// </value>
    [XmlAttribute("type")]
    [SwaggerSchema("Тип линии соединителя. Допустимые значения: step, straight, smoothstep.")]
    [Required]
    [AvailableConnectorType]
    public string Type { get; set; }
    
    /// <summary>
    /// Анимация линии
    /// </summary>
    [XmlAttribute("Animated")]
    [DefaultValue(false)]
    [JsonIgnore]
    public bool Animated { get; set; } = false;
    
    /// <summary>
    /// Тип линии
    /// </summary>
    [XmlAttribute("lineStyle")]
    public string? LineStyle { get; set; }
    
    /// <summary>
    /// Идентификатор узла-источника
    /// </summary>
    [XmlAttribute("sourceNodeId")]
    [SwaggerSchema("Идентификатор узла-источника")]
    [Required]
    public string SourceNodeId { get; set; }
    
    /// <summary>
    /// Идентификатор целевого узла
    /// </summary>
    [XmlAttribute("targetNodeId")]
    [SwaggerSchema("Идентификатор целевого узла")]
    [Required]
    public string TargetNodeId { get; set; }

    /// <summary>
    /// Относительная точка подключения на source-узле
    /// </summary>
    [XmlElement("sourceAnchor")]
    [JsonPropertyName("sourceAnchor")]
    [SwaggerSchema("Относительная точка подключения на source-узле")]
    public ExportConnectorAnchor SourceAnchor { get; set; }

    /// <summary>
    /// Относительная точка подключения на target-узле
    /// </summary>
    [XmlElement("targetAnchor")]
    [JsonPropertyName("targetAnchor")]
    [SwaggerSchema("Относительная точка подключения на target-узле")]
    public ExportConnectorAnchor TargetAnchor { get; set; }

    /// <summary>
    /// Список точек перелома конектора
    /// </summary>
    [XmlElement("waypoint")]
    [JsonIgnore]
    public List<ExportConnectorWaypoint> Waypoints { get; set; }

    /// <summary>
    /// Текст коннектора
    /// </summary>
    [XmlAttribute("Text")]
    [DefaultValue("")]
    [SwaggerSchema("Подпись соединителя")]
    public string Text { get; set; } = "";

    /// <summary>
    /// Позиция подписи на соединителе
    /// </summary>
    [XmlElement("labelPosition")]
    [JsonIgnore]
    public double LabelPosition { get; set; }
    
    /// <summary>
    /// Порт источника
    /// </summary>
    /// <value>
    /// верхний - Top,
    /// левый - Left,
    /// нижний - Bottom,
    /// правый - Right
    /// </value>
    [XmlAttribute("sourcePoint")]
    [SwaggerSchema("(Опционально) Допустимые значения: 19, 2, 18, 22, 4, 23, 15, 0, 14, 26, 6, 27")]
    [DefaultValue(4)]
    public int SourcePointIndex { get; set; } = 4;
    
    /// <summary>
    /// Порт цели
    /// </summary>
    /// <value>
    /// верхний - Top,
    /// левый - Left,
    /// нижний - Bottom,
    /// правый - Right
    /// </value>
    [XmlAttribute("targetPoint")]
    [SwaggerSchema("(Опционально) Идентификатор целевого узла: 17, 1, 16, 24, 5, 25, 21, 3, 20, 28, 7, 29")]
    [DefaultValue(7)]
    public int TargetPointIndex { get; set; } = 7;
    
    /// <summary>
    /// Цвет линии
    /// </summary>
    [XmlElement("lineColor")]
    [JsonIgnore]
    public string LineColor { get; set; }
    
    /// <summary>
    /// Стиль начала линии
    /// </summary>
    [JsonIgnore]
    public string MarkerStart { get; set; } = "";
    
    /// <summary>
    /// Стиль середины линии
    /// </summary>
    [JsonIgnore]
    public string MarkerMiddle { get; set; } = "none";
    
    /// <summary>
    /// Стиль окончания линии
    /// </summary>
    [JsonIgnore]
    public string MarkerEnd { get; set; } = "arrowclosed";
    
    /// <summary>
    /// Цвет линии
    /// </summary>
    [XmlElement("color")]
    [JsonIgnore]
    public string Color { get; set; } = "var(--fg-gray-primary)";

    /// <summary>
    /// Размер шрифта надписи
    /// </summary>
    [XmlElement("fontSize")]
    [JsonIgnore]
    public int FontSize { get; set; } = 12;

    /// <summary>
    /// Полужирный шрифт
    /// </summary>
    [XmlElement("fontBold")]
    [JsonIgnore]
    public bool FontBold { get; set; } = false;

    /// <summary>
    /// Курсивный текст
    /// </summary>
    [XmlElement("fontItalic")]
    [JsonIgnore]
    public bool FontItalic { get; set; } = false;

    /// <summary>
    /// Подчеркивание текста
    /// </summary>
    [XmlElement("fontUnderline")]
    [JsonIgnore]
    public bool FontUnderline { get; set; } = false;

    /// <summary>
    /// Зачеркивание текста
    /// </summary>
    [XmlElement("fontStrikethrough")]
    [JsonIgnore]
    public bool FontStrikethrough { get; set; } = false;
}
