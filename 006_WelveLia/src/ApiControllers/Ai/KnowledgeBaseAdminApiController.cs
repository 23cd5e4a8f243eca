/*
 * Provides authenticated, permission-gated endpoints that build pre-computed embedding files for
 * knowledge base documents and list which documents have them. Every path is resolved against
 * KnowledgeBaseSettings.DocumentsPath. The single-document endpoint checks that both the source
 * path and any output path fall under that root before calling
 * IKnowledgeBaseService.GeneratePreEmbeddingsAsync. The bulk endpoint walks every .md and .txt
 * file under the root, calls the same service for each one, and records failures without stopping.
 * The listing endpoint reports a document as having embeddings when a sibling ".embeddings.json"
 * file exists.
 */
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Auth.ActionFilters;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Admin API controller for knowledge base operations.
/// Requires authentication.
/// 
/// Routes:
///   POST /api/v0/ai-assistant/knowledge-base/generate-embeddings
///   POST /api/v0/ai-assistant/knowledge-base/generate-all-embeddings
///   GET  /api/v0/ai-assistant/knowledge-base/list-documents
/// </summary>
[Route("api/v0/ai-assistant/knowledge-base/[action]")]
[Tags("Knowledge Base Admin API")]
[ApiController]
[Authorize]
public class KnowledgeBaseAdminApiController : ControllerBase
{
    private readonly IKnowledgeBaseService _knowledgeBaseService;
    private readonly KnowledgeBaseSettings _settings;

    public KnowledgeBaseAdminApiController(
        IKnowledgeBaseService knowledgeBaseService,
        IOptions<KnowledgeBaseSettings> settings)
    {
        _knowledgeBaseService = knowledgeBaseService;
        // Settings are read from IOptions once, when the controller instance is constructed.
        _settings = settings.Value;
    }

    [HttpPost]
    [ActionAccessByPermission(new[] { "ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey" })]
    [ActionName("generate-embeddings")]
    public async Task<IActionResult> GenerateEmbeddings(
        [FromBody] GenerateEmbeddingsRequest request,
        CancellationToken ct)
    {
        // DocumentPath defaults to "", so a body that omits it is also rejected here before any
        // file system access.
        if (string.IsNullOrWhiteSpace(request.DocumentPath))
            return BadRequest(new { error = "DocumentPath is required" });

        // Security: only allow files within the configured knowledge base directory
        var fullPath = Path.GetFullPath(request.DocumentPath);
        // GetFullPath resolves relative paths and ".." segments before the comparison, so
        // "/kb/../etc/x" becomes "/etc/x" and fails the root check. A relative DocumentPath
        // resolves against the process working directory.
        var knowledgeBasePath = Path.GetFullPath(_settings.DocumentsPath);
        // The trailing separator makes the prefix test match only real children. With root /kb,
        // the path /kb2/a.md would pass a bare "/kb" prefix test but fails against "/kb/". The
        // root directory itself also fails.
        var knowledgeBaseRoot = Path.TrimEndingDirectorySeparator(knowledgeBasePath) + Path.DirectorySeparatorChar;

        if (!fullPath.StartsWith(knowledgeBaseRoot, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { error = "Document must be located in the knowledge base directory" });

        // Existence is checked only after the root check, so a caller gets BadRequest, not
        // NotFound, for any path outside the root.
        if (!System.IO.File.Exists(fullPath))
            return NotFound(new { error = $"Document not found: {request.DocumentPath}" });

        string? outputFullPath = null;
        // The output path is optional, but when present it must pass the same root check as the
        // source.
        if (!string.IsNullOrWhiteSpace(request.OutputPath))
        {
            outputFullPath = Path.GetFullPath(request.OutputPath);
            if (!outputFullPath.StartsWith(knowledgeBaseRoot, StringComparison.OrdinalIgnoreCase))
                return BadRequest(new { error = "Output must be located in the knowledge base directory" });
        }

        // The language falls back to the configured DefaultLanguage, and the model falls back to
        // "default".
        var result = await _knowledgeBaseService.GeneratePreEmbeddingsAsync(
            fullPath,
            outputFullPath ?? request.OutputPath,
            request.Language ?? _settings.DefaultLanguage,
            request.EmbeddingModel ?? "default",
            ct);

        // With no requested output path, the reported path is the source path with its extension
        // replaced, so guide.md is reported as guide.embeddings.json.
        return Ok(new GenerateEmbeddingsResponse
        {
            SourceFileName = result.SourceFileName,
            SourceHash = result.SourceHash,
            FragmentCount = result.Fragments.Count,
            EmbeddingDimensions = result.EmbeddingDimensions,
            GeneratedAt = result.GeneratedAt,
            OutputPath = request.OutputPath ?? Path.ChangeExtension(fullPath, ".embeddings.json")
        });
    }

    [HttpPost]
    [ActionAccessByPermission(new[] { "ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey" })]
    [ActionName("generate-all-embeddings")]
    public async Task<IActionResult> GenerateAllEmbeddings(
        [FromBody] GenerateAllEmbeddingsRequest? request,
        CancellationToken ct)
    {
        // The body may be absent, so each option falls back through the null-conditional reads
        // below.
        var knowledgePath = Path.GetFullPath(_settings.DocumentsPath);

        if (!Directory.Exists(knowledgePath))
            return NotFound(new { error = $"Knowledge base directory not found: {knowledgePath}" });

        // The "*.*" search lists all files recursively. The case-insensitive suffix filter keeps
        // only .md and .txt files, so previously generated .embeddings.json files are never
        // re-embedded.
        var allFiles = Directory.GetFiles(knowledgePath, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var results = new List<GenerateEmbeddingsResponse>();
        var errors = new List<string>();

        foreach (var file in allFiles)
        {
            // Cancellation is checked before each document, so a cancelled request throws between
            // files instead of returning a partial result.
            ct.ThrowIfCancellationRequested();
            try
            {
                // A null output path leaves the destination to the service, and the response
                // assumes it is the sibling .embeddings.json file.
                var result = await _knowledgeBaseService.GeneratePreEmbeddingsAsync(
                    file,
                    null,
                    request?.Language ?? _settings.DefaultLanguage,
                    request?.EmbeddingModel ?? "default",
                    ct);

                results.Add(new GenerateEmbeddingsResponse
                {
                    SourceFileName = result.SourceFileName,
                    SourceHash = result.SourceHash,
                    FragmentCount = result.Fragments.Count,
                    EmbeddingDimensions = result.EmbeddingDimensions,
                    GeneratedAt = result.GeneratedAt,
                    OutputPath = Path.ChangeExtension(file, ".embeddings.json")
                });
            }
            catch (Exception ex)
            {
                // Each failure is recorded as "path: message" and the loop continues, so one bad
                // document does not lose the others.
                errors.Add($"{file}: {ex.Message}");
            }
        }

        // The number of errors equals totalDocuments minus successfullyGenerated, because every
        // file adds to exactly one of the two lists.
        return Ok(new
        {
            totalDocuments = allFiles.Length,
            successfullyGenerated = results.Count,
            errors = errors,
            results = results
        });
    }

    [HttpGet]
    [ActionAccessByPermission(new[] { "ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey" })]
    [ActionName("list-documents")]
    public IActionResult ListDocuments()
    {
        var knowledgePath = Path.GetFullPath(_settings.DocumentsPath);

        // Unlike the bulk endpoint, a missing directory returns 200 with an empty list, which
        // still echoes the resolved path.
        if (!Directory.Exists(knowledgePath))
            return Ok(new { documents = Array.Empty<object>(), knowledgePath = knowledgePath });

        var files = Directory.GetFiles(knowledgePath, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var documents = files.Select(f =>
        {
            // Embeddings are detected only by the presence of a sibling file, so docs/a.md is
            // paired with docs/a.embeddings.json.
            var embPath = Path.ChangeExtension(f, ".embeddings.json");
            var hasEmbeddings = System.IO.File.Exists(embPath);
            return new
            {
                path = f,
                relativePath = Path.GetRelativePath(knowledgePath, f),
                fileName = Path.GetFileName(f),
                hasPreGeneratedEmbeddings = hasEmbeddings,
                embeddingsPath = hasEmbeddings ? embPath : null,
                lastModified = System.IO.File.GetLastWriteTimeUtc(f)
            };
        }).ToList();

        // withEmbeddings counts the documents for which that sibling file was found.
        return Ok(new
        {
            knowledgePath = knowledgePath,
            totalDocuments = documents.Count,
            withEmbeddings = documents.Count(d => d.hasPreGeneratedEmbeddings),
            documents = documents
        });
    }
}

/// <summary>
/// Request body for the single-document endpoint, where only DocumentPath is required.
/// </summary>
public class GenerateEmbeddingsRequest
{
    public string DocumentPath { get; set; } = "";
    public string? OutputPath { get; set; }
    public string? Language { get; set; }
    public string? EmbeddingModel { get; set; }
}

public class GenerateAllEmbeddingsRequest
{
    public string? Language { get; set; }
    public string? EmbeddingModel { get; set; }
}

/// <summary>
/// Result shape shared by the single-document endpoint and by each entry of the bulk endpoint's
/// results list.
/// </summary>
public class GenerateEmbeddingsResponse
{
    public string SourceFileName { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public int FragmentCount { get; set; }
    public int EmbeddingDimensions { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string OutputPath { get; set; } = "";
}
