/*
 * Rating on a message: None is 0, Like 1, Dislike 2.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum MessageRateType
    {
        None = 0,
        Like = 1,
        Dislike = 2
    }
}
