using Microsoft.Extensions.AI;
using WelveLia.AI.Models;

namespace WelveLia.AI.Services;

// Contracts of the AI services; their implementations live here and in the server (006).

public interface IKnowledgeBaseService
{
    Task<string> SearchAndAnswerAsync(string question, int topK = 8, string language = "ru", Guid? filterDocumentId = null, CancellationToken cancellationToken = default);
    Task IndexDocumentAsync(string filePath, string language = "ru", CancellationToken cancellationToken = default);
    Task IndexDocumentsAsync(IEnumerable<string> filePaths, string language = "ru", CancellationToken cancellationToken = default);
    Task<bool> LoadFromPreGeneratedAsync(string embeddingsJsonPath, CancellationToken cancellationToken = default);
    Task<PreGeneratedEmbeddings> GeneratePreEmbeddingsAsync(string documentPath, string? outputPath = null, string language = "ru", string embeddingModel = "unknown", CancellationToken cancellationToken = default);
}

public interface ILLMService
{
    ChatCompletionService GetNewChatCompletionService();
    Task<string> Complete(string prompt, string systemContext = "", Dictionary<string, object>? options = default, byte[]? imageData = null, CancellationToken cancellationToken = default);
    Task<string?> CompleteChat(Microsoft.SemanticKernel.ChatCompletion.ChatHistory chatHistory, Dictionary<string, object>? options = default, CancellationToken cancellationToken = default);
    Task<T?> CompleteStructured<T>(string prompt, string systemContext = "", string? schema = null, Dictionary<string, object>? options = null, CancellationToken cancellationToken = default, byte[]? imageData = null) where T : class;
    int MaxTokens { get; }
    int GetTokenCount(string text);
    Task<(int dimensions, float[] embeddings)> GetEmbeddings(string text, CancellationToken cancellationToken = default);
    Task<List<(int dimensions, float[] embeddings)>> GetEmbeddingsBatch(IEnumerable<string> texts, CancellationToken cancellationToken = default);
}

public interface IRerankerService
{
    Task<List<(DocFragmentRecord Fragment, double Score)>> RerankAsync(string query, IEnumerable<DocFragmentRecord> candidates, int topK = 8, CancellationToken cancellationToken = default);
}

/// <summary>Actions of the AI agent that the current user's rights must allow.</summary>
public enum AiProtectedAction
{
    ManageLevelsAndNotations, ManagePropertyTemplates, ManageMonitoringDirectives, ManageOcpmConfiguration,
    ManageEvvivioConnections, ManageProcessExecutionLoad, ManageOperatorConnections,
    // The tools' names of the actions above.
    ManageDirectives = ManageMonitoringDirectives, IngestEventLog = ManageProcessExecutionLoad,
    ProjectConfiguration = ManageLevelsAndNotations, PropertyTemplateCatalog = ManagePropertyTemplates
}

public interface IAiActionAuthorizer
{
    /// <summary>Null when allowed, else the refusal message.</summary>
    Task<string?> CheckAsync(AiProtectedAction action, CancellationToken cancellationToken = default);
    Task EnsureAllowedAsync(AiProtectedAction action, CancellationToken cancellationToken = default);
}

public interface IProcessMapService
{
    Task<ProcessMapData?> GetMapDataAsync(Guid mapId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubtreeMapInfo>> GetSubtreeMapsAsync(Guid rootMapId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProcessMapData>> GetMapsDataAsync(IReadOnlyList<Guid> mapIds, CancellationToken cancellationToken = default);
    Task<WelveLia.AI.Models.Comparison.ResolvedMapHierarchy> ResolveHierarchyAsOfAsync(Guid rootMapId, DateTimeOffset? asOf, CancellationToken cancellationToken = default);
}

/// <summary>Splits a markdown document into fragments and stores them.</summary>
public interface IDocumentFragmentationService
{
    Task<List<DocFragment>> FragmentDocumentAsync(Guid documentId, string markdownContent, string language, CancellationToken cancellationToken = default);
    Task SaveFragmentsAsync(List<DocFragment> fragments, CancellationToken cancellationToken = default);
}

public sealed class ProjectLevelInfo
{
    public int Id { get; init; }
    public int Number { get; init; }
    public string Name { get; init; } = "";
}

public sealed class ProjectNotationInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public List<int> EnabledLevelNumbers { get; init; } = [];
}

/// <summary>Decomposition levels (in order) and the active notations with the level numbers they are enabled on.</summary>
public sealed class ProjectConfigData
{
    public List<ProjectLevelInfo> Levels { get; init; } = [];
    public List<ProjectNotationInfo> Notations { get; init; } = [];
}

public interface IProjectConfigService
{
    Task<ProjectConfigData> GetConfigAsync(CancellationToken cancellationToken = default);
    Task<int> CreateLevelAsync(string name, IReadOnlyCollection<int> notationIds, CancellationToken cancellationToken = default);
    Task UpdateNotationLevelsAsync(int notationId, int[] levelIds, CancellationToken cancellationToken = default);
    Task<bool> HasLevelsAsync(CancellationToken cancellationToken = default);
}

public sealed class PropertyTypeInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
}

public sealed class PropertyTemplateInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string TypeName { get; init; } = "";
}

public sealed class PropertyConfigData
{
    public List<PropertyTemplateInfo> Templates { get; init; } = [];
    public List<PropertyTypeInfo> Types { get; init; } = [];
}

public sealed class NotationElementInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public List<int> ActiveLevelNumbers { get; init; } = [];
    public List<string> BoundTemplateNames { get; init; } = [];
}

public interface IPropertyConfigService
{
    Task<PropertyConfigData> GetPropertyConfigAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NotationElementInfo>> GetNotationElementsAsync(string notationName, CancellationToken cancellationToken = default);
    Task<int> CreatePropertyTemplateAsync(CreatePropertyTemplateInput input, CancellationToken cancellationToken = default);
    Task BindPropertyTemplatesAsync(IReadOnlyCollection<PropertyTemplateBindingInput> bindings, CancellationToken cancellationToken = default);
}
