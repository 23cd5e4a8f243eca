/*
 * AI callback statuses with explicit values one to ten; New is 7, after Completed and Error.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum AiCallbackStatus
    {
        InProgress = 1,
        Completed = 2,
        Error = 3,
        Ready = 4,
        Cancelled = 5,
        Interrupted = 6,
        New = 7,
        Pending = 8,
        Processing = 9,
        Failed = 10
    }
}
