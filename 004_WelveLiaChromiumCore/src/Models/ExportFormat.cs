/*
 * Lists export formats, serialized in JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ChromiumCore.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportFormat
{
    PNG,
    JPG,
    PDF
}
