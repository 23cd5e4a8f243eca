/*
 * Settings contract with a read-only Section key that JSON serialization skips.
 */
using System.Text.Json.Serialization;

namespace WelveLia.SerializationTypes.Iterfaces;

public interface ISettings
{
    [JsonIgnore]
    string Section { get; }
}
