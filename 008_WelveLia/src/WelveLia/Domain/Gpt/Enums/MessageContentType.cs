/*
 * Whether message content is text, a function call or a function result.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum MessageContentType
    {
        Text = 0,
        FunctionCall = 1,
        FunctionResult = 2
    }
}
