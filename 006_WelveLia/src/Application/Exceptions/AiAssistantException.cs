/*
 * Exception for assistant failures, with an optional inner exception that holds the underlying
 * cause.
 */
namespace WelveLia.Application.Exceptions
{
    public class AiAssistantException : Exception
    {
        public AiAssistantException(string message) : base(message) { }
        public AiAssistantException(string message, Exception innerException) : base(message, innerException) { }
    }
}
