using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

/// <summary>
/// Шаблон узла. Описывает, какие свойства будут добавляться к узлу в зависимости от его уровня в иерархии операций.
/// </summary>
public class ExportNodeTemplate
{
    /// <summary>
    /// Уровень операции
    /// </summary>
    [XmlAttribute("level")]
    public int Level { get; set; }
    
    /// <summary>
    /// Имя элемента выходной нотации для данного уровня
    /// </summary>
    [XmlAttribute("element")]
    public string ElementName { get; set; }
    
    /// <summary>
    /// Список свойств, которые будут добавлены к элементу
    /// </summary>
    [XmlArray("prop")]
    public string[] PropertyNames { get; set; }
}
