/*
 * Kind of message context: Text is 0, Map is 1.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum MessageContextType
    {
        Text = 0,
        Map = 1
    }
}
