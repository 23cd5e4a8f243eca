/*
 * Alert severities, serialized to JSON as names; Error is 0 and so the default.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Domain.TaskMining.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AlertType
{
    Error,
    Warning,
    Info
}
