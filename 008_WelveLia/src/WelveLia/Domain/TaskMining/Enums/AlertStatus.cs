/*
 * Alert states New=1, Resolved=2, Ignored=3, written to JSON as names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Domain.TaskMining.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AlertStatus
{
    New = 1,
    Resolved,
    Ignored
}
