/*
 * Holds a Self string and an optional string-to-string Children map; a null map is left out of
 * serialized JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels;

public class ResourceModifierViewModel
{
    public string Self { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Children { get; set; }
}
