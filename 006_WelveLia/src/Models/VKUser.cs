/*
 * Maps a user object from snake_case JSON names onto properties. Missing members keep their
 * defaults: zero for Id and false for both flags.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Models;

public class VKUser
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; }

    [JsonPropertyName("last_name")]
    public string LastName { get; set; }

    [JsonPropertyName("can_access_closed")]
    public bool CanAccessClosed { get; set; }

    [JsonPropertyName("is_closed")]
    public bool IsClosed { get; set; }
}
