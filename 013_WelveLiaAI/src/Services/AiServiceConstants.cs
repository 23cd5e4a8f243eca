namespace WelveLia.AI.Services;

/// <summary>Thrown when the AI action authorizer refuses an action; the message is the refusal text for the user.</summary>
public sealed class AiAccessDeniedException(string message) : Exception(message);

public static class AiServiceConstants
{
    /// <summary>Fixed document ids the knowledge base indexes its files under.</summary>
    public static class DocumentTypes
    {
        public static readonly Guid DocumentationDocumentId = new("6d0c1f3e-0000-4000-8000-000000000001");
        public static readonly Guid KnowledgeBaseDocumentId = new("6d0c1f3e-0000-4000-8000-000000000002");
    }
}
