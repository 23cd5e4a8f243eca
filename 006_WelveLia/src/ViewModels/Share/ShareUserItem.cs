/*
 * User entry for sharing; Name is left out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Share;

public record ShareUserItem(string Id, string Email, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name);
