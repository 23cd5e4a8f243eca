/*
 * Holds a node's visual settings. The initializers give text and border a gray theme variable,
 * fill an accent variable and font size 14, and leave all border and font flags off.
 */
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.PmmCore.Schema;

public class Style
{
    [SwaggerSchema("Цвет текста")]
    public string TextColor { get; set; } = "var(--fg-gray-primary)";
    
    [SwaggerSchema("Цвет залики")]
    public string FillColor { get; set; } = "var(--bg-accent)";
    
    public bool BorderDashed { get; set; }
    
    [SwaggerSchema("Цвет границы")]
    public string BorderColor { get; set; } = "var(--fg-gray-primary)";
    
    [SwaggerSchema("Размер шрифта")]
    public int FontSize { get; set; } = 14;
    
    [SwaggerSchema("Жирный текст")]
    public bool FontBold { get; set; }
    
    [SwaggerSchema("Курсив")]
    public bool FontItalic { get; set; }
    
    [SwaggerSchema("Подчёркнутый текст")]
    public bool FontUnderline { get; set; }
    
    [SwaggerSchema("Зачёркнутый текст")]
    public bool FontStrikethrough { get; set; }
}
