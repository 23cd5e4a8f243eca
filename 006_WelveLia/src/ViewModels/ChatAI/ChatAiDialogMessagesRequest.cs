/*
 * Carries only the string id of the chat dialog whose messages are requested.
 */
namespace WelveLia.ViewModels.ChatAI;

public class ChatAiDialogMessagesRequest
{
  public string DialogId { get; set; }
}
