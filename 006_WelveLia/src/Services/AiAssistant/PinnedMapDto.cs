/*
 * Carries a map's id and name, serialized as the JSON properties mapId and mapName.
 */
namespace WelveLia.Services.AiAssistant;

using System.Text.Json.Serialization;
using WelveLia.Domain;

public class PinnedMapDto
{
  [JsonPropertyName("mapId")]
  public string Id { get; set; }

  [JsonPropertyName("mapName")]
  public string Name { get; set; }
}
