using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

/// <summary>
/// Точка перелома коннектора
/// </summary>
public class ExportConnectorWaypoint
{
    /// <summary>
    /// Координата X
    /// </summary>
    [XmlAttribute("x")]
    public double X { get; set; }
    
    /// <summary>
    /// Координата Y
    /// </summary>
    [XmlAttribute("y")]
    public double Y { get; set; }
    
    /// <summary>
    /// Индекс точки
    /// </summary>
    [XmlAttribute("index")]
    [Range(0, 255)]
    public int Index { get; set; }
}
