/*
 * Holds four string settings sent to check a completion model; each starts as an empty string,
 * never null.
 */
namespace WelveLia.InputModels.AiAssistant;

public class ValidateCompletionRequest
{
    public string Provider { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}
