namespace WelveLia.Domain.Gpt.Enums
{
    public enum AiCallbackType
    {
        Error,
        Message,
        OperationsResult
    }
}
