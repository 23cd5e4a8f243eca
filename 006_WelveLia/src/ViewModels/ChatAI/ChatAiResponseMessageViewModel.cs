/*
 * A response's message and description text, tied to a string request id.
 */
namespace WelveLia.ViewModels.ChatAI;

public class ChatAiResponseMessageViewModel
{
    public string RequestId { get; set; }
    public string Message { get; set; }
    public string Description { get; set; }
}
