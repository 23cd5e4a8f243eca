/*
 * Build mode for process maps, serialized by System.Text.Json as its name through
 * JsonStringEnumConverter.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Services.TaskMining;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProcessMapBuildMode
{
    Algorithmic = 0,
    Direct = 1,
}
