namespace WelveLia.Domain.Gpt.Enums
{
    public enum AiCallbackReason
    {
        InvalidRequest,
        Success,
        ProcessingError
    }
}
