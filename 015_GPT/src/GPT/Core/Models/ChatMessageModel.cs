/*
 * One chat message, a role and text, with lowercase JSON property names.
 */
using System.Text.Json.Serialization;

namespace GPT.Core.Models
{
    public class ChatMessageModel
    {
        [JsonPropertyName("role")]
        public string Role { get; set; }
        [JsonPropertyName("text")]
        public string Text { get; set; }
    }
}
