/*
 * Request body. Only DeviceId has a JSON name override, to device_id.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Models;

public class VKAuthRequest
{
    public string Code { get; set; }
    public string State { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; }

}
