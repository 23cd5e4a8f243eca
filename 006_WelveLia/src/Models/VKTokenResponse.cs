/*
 * Reads only the access_token member from a JSON token response.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Models;

public class VKTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }
}
