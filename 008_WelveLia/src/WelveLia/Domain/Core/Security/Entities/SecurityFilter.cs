/*
 * Unmapped filter condition on one attribute, with a list of values and an optional join to the
 * next condition. Both enums are written to JSON as strings.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.Core.Security.Entities;

[NotMapped]
public class SecurityFilter : ICloneable {
    public string Attribute { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))] public FilterType FilterType { get; set; }

    public List<string> Values { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))] public FilterJoinType? Join { get; set; }

    /// <summary>
    /// The value list is copied, so changing the clone's Values leaves the source unchanged. A null
    /// Values makes the List constructor throw.
    /// </summary>
    public object Clone() {
        return new SecurityFilter {
            Attribute = this.Attribute,
            FilterType = this.FilterType,
            Values = new List<string>(this.Values),
            Join = this.Join
        };
    }
}
