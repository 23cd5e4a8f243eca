/*
 * Stores a connector's attachment point on a node as relative X and Y fractions, and builds one
 * from an absolute waypoint through a shared helper.
 */
using WelveLia.Shared.Helpers;
using WelveLia.Shared.Interfaces;
using WelveLia.Shared.Models;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

public class ExportConnectorAnchor
{
    /// <summary>
    /// Доля по X
    /// </summary>
    [XmlAttribute("relX")]
    [JsonPropertyName("relX")]
    [SwaggerSchema("Относительная доля по X на границе узла, диапазон [0..1]")]
    public double RelX { get; set; }

    /// <summary>
    /// Доля по Y
    /// </summary>
    [XmlAttribute("relY")]
    [JsonPropertyName("relY")]
    [SwaggerSchema("Относительная доля по Y на границе узла, диапазон [0..1]")]
    public double RelY { get; set; }

    /// <summary>
    /// Преобразование абсолютной waypoint-точки в долю узла.
    /// </summary>
    public static ExportConnectorAnchor? FromWaypoint(IPointD? waypoint, IBounds bounds)
    {
        // A missing waypoint gives null instead of an anchor at 0,0.
        if (waypoint == null)
            return null;
        // The helper's X goes into RelX and its Y into RelY on a new anchor. The bounds are passed
        // to it unchanged.
        PointD ratio = ConnectionPointHelper.GetAnchorFraction(waypoint, bounds);
        return new ExportConnectorAnchor { RelX = ratio.X, RelY = ratio.Y };
    }
}
