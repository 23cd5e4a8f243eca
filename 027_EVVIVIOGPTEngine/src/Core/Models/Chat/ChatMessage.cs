/*
 * Holds one chat turn as a role string and text, with factories setting the roles "system",
 * "assistant" and "user" that the service receives.
 */
namespace EVVIVIO.GPT.Engine.Core.Models.Chat;
public class ChatMessage
{
    public string Role { get; set; }
    public string Message { get; set; }

    public static ChatMessage CreateSystemMessage(string message)
        => new ChatMessage
        {
            Role = "system",
            Message = message
        };

    public static ChatMessage CreateAssistantMessage(string message)
        => new ChatMessage
        {
            Role = "assistant",
            Message = message
        };

    public static ChatMessage CreateUserMessage(string message)
        => new ChatMessage
        {
            Role = "user",
            Message = message
        };
}
