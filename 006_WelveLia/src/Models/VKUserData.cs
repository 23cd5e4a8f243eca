/*
 * Wraps the list of users found under the JSON response member.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Models;

public class VKUserData
{
    [JsonPropertyName("response")]
    public List<VKUser> Response { get; set; }
}
