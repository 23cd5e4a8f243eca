/*
 * Settings for checking an embedding model; only Provider defaults to empty, the rest may be null.
 */
namespace WelveLia.InputModels.AiAssistant;

public class ValidateEmbeddingRequest
{
    public string Provider { get; set; } = string.Empty;
    public string? Endpoint { get; set; }
    public string? ModelId { get; set; }
    public string? ApiKey { get; set; }
}
