namespace WelveLia.AI.Infrastructure.Constants;

public static class AiServiceConstants
{
    /// <summary>Fixed document ids the knowledge base indexes its files under.</summary>
    public static class DocumentTypes
    {
        public static readonly Guid DocumentationDocumentId = new("6d0c1f3e-0000-4000-8000-000000000001");
        public static readonly Guid KnowledgeBaseDocumentId = new("6d0c1f3e-0000-4000-8000-000000000002");
    }

    /// <summary>Lifetimes of cached AI results.</summary>
    public static class Caching
    {
        /// <summary>How long the embedding of a query text stays cached.</summary>
        public static readonly TimeSpan EmbeddingQueryTtl = TimeSpan.FromHours(1);
    }
}
