/*
 * Describes one map element for export as a tree: XML attributes and repeated child elements carry
 * identity, label, geometry and nested nodes, while DataAnnotations bound the size and the label
 * placement. Visual settings live in a Style object that JSON writes whole, while XML skips Style
 * and writes flat attributes. Those attributes read and write the same object, so both formats
 * share one state.
 */
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.PmmCore.Schema;

public record ExportNode : IShape
{
    [Required]
    [XmlAttribute("type")]
    public string Type { get; set; }
    
    [Required]
    [XmlAttribute("id")]
    [SwaggerSchema("Уникальный идентификатор элемента карты")]
    public string Id { get; set; }

    /// <summary>
    /// Kept out of XML but not marked JsonIgnore, so it travels only in JSON.
    /// </summary>
    [XmlIgnore] public string ActivityId { get; set; }
    
    [Required]
    [XmlAttribute("label")]
    [DefaultValue("")]
    [SwaggerSchema("Подпись элемента карты")]
    public string Text { get; set; }
    
    /// <summary>
    /// Range checks the enum's numeric value when DataAnnotations validation runs. The value is
    /// kept out of JSON, and XmlSerializer omits the attribute when it equals Inner.
    /// </summary>
    [XmlAttribute("labelPlacement")]
    [DefaultValue(LabelPlacementType.Inner)]
    [Range(0, 3, ErrorMessage = "Значение TextPlacement должно быть в диапазоне от 0 до 3.")]
    [SwaggerSchema("Указывает положение текста. Допустимое значение от 0 до 3.")]
    [JsonIgnore]
    public LabelPlacementType TextPlacement { get; set; }
    
    /// <summary>
    /// The initializer and DefaultValue differ. XmlSerializer omits the attribute only when the
    /// value is the empty string, so a new node writes number="0", and a document without the
    /// attribute leaves "0" in place.
    /// </summary>
    [XmlAttribute("number")]
    [DefaultValue("")]
    [SwaggerSchema("Номер элемента карты (указывается для элементов процессного дерева)")]
    public string Number { get; set; } = "0";
    
    [XmlAttribute("time")]
    [DefaultValue(0)]
    [JsonIgnore]
    public int Time { get; set; }
    
    [XmlElement("prop")]
    [SwaggerSchema("Список свойств элемента карты")]
    public List<ExportProperty> Properties { get; set; }
    
    [XmlElement("markers")]
    public List<NotationElementMarkerType> Markers { get; set; }

    /// <summary>
    /// Each child is written as a nested node element with no wrapper, which makes the XML
    /// recursive; JSON leaves children out.
    /// </summary>
    [XmlElement("node")]
    [JsonIgnore]
    [SwaggerSchema("Список вложенных или находящихся на границе элементов")]
    public List<ExportNode> Children { get; set; }
    
    /// <summary>
    /// Ignored by both serializers, so it holds a value only when code sets it.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public string ParentId { get; set; }
    
    [XmlAttribute("x")]
    [SwaggerSchema("Положение элемента по по оси X (опционально)")]
    public double X { get; set; }
    
    [XmlAttribute("y")]
    [SwaggerSchema("Положение элемента по по оси Y (опционально)")]
    public double Y { get; set; }

    /// <summary>
    /// Width and height are checked only when DataAnnotations validation runs; X and Y have no
    /// bounds.
    /// </summary>
    [XmlAttribute("width")]
    [SwaggerSchema("Ширина элемента")]
    [Range(50, 600, ErrorMessage = "Значение Width должно быть в диапазоне от 50 до 600.")]
    public double Width { get; set; }
    
    [XmlAttribute("height")]
    [SwaggerSchema("Высота элемента")]
    [Range(50, 600, ErrorMessage = "Значение Height должно быть в диапазоне от 50 до 600.")]
    public double Height { get; set; }

    [XmlElement("callout")]
    [JsonIgnore]
    public List<ExportCallout> Callouts { get; set; }
    
    private string _sourceId = string.Empty;

    [XmlElement("sourceId")]
    [JsonIgnore]
    public string SourceId
    {
        // Empty is reported as null, so XmlSerializer writes no sourceId element. A fresh node,
        // whose backing field starts empty, therefore writes none.
        get => string.IsNullOrEmpty(_sourceId) ? null : _sourceId;
        set => _sourceId = value;
    }
    
    /// <summary>
    /// Style must stay non-null, because every flat style attribute below dereferences it. It is
    /// written only in JSON.
    /// </summary>
    [XmlIgnore]
    public Style Style { get; set; } = new Style();
    
    [XmlIgnore]
    public bool IsDefaultStartSequence { get; set; } = false;

    /// <summary>
    /// Each DefaultValue here equals the matching Style initializer, so XmlSerializer writes a
    /// style attribute only when its value differs. FontSize 14 writes no font_size, while 16
    /// writes font_size="16".
    /// </summary>
    [XmlAttribute("text_color")]
    [DefaultValue("var(--fg-gray-primary)")]
    [JsonIgnore]
    public string TextColor
    {
        get => Style.TextColor;
        set => Style.TextColor = value;
    }
    
    [XmlAttribute("fill_color")]
    [DefaultValue("var(--bg-accent)")]
    [JsonIgnore]
    public string FillColor
    {
        get => Style.FillColor;
        set => Style.FillColor = value;
    }
    
    [XmlAttribute("border_dashed")]
    [DefaultValue(false)]
    [JsonIgnore]
    public bool BorderDashed
    {
        get => Style.BorderDashed;
        set => Style.BorderDashed = value;
    }
    
    [XmlAttribute("border_color")]
    [DefaultValue("var(--fg-gray-primary)")]
    [JsonIgnore]
    public string BorderColor
    {
        get => Style.BorderColor;
        set => Style.BorderColor = value;
    }
    
    [XmlAttribute("font_size")]
    [DefaultValue(14)]
    [JsonIgnore]
    public int FontSize
    {
        get => Style.FontSize;
        set => Style.FontSize = value;
    }
    
    [XmlAttribute("font_bold")]
    [DefaultValue(false)]
    [JsonIgnore]
    public bool FontBold
    {
        get => Style.FontBold;
        set => Style.FontBold = value;
    }
    
    [XmlAttribute("font_italic")]
    [DefaultValue(false)]
    [JsonIgnore]
    public bool FontItalic
    {
        get => Style.FontItalic;
        set => Style.FontItalic = value;
    }
    
    [XmlAttribute("font_underline")]
    [DefaultValue(false)]
    [JsonIgnore]
    public bool FontUnderline
    {
        get => Style.FontUnderline;
        set => Style.FontUnderline = value;
    }
    
    [XmlAttribute("font_strikethrough")]
    [DefaultValue(false)]
    [JsonIgnore]
    public bool FontStrikethrough
    {
        get => Style.FontStrikethrough;
        set => Style.FontStrikethrough = value;
    }
}
