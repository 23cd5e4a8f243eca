/*
 * Answers questions from a vector store of document fragments, and fills that store either from
 * markdown files or from a prepared JSON file of fragments with embeddings. A question is embedded
 * by the LLM service and matched by a hybrid full-text and semantic search. The matches are packed
 * into a token-capped context by BuildContextFromFragments and TruncateToTokens, then sent back to
 * the LLM with a fixed Russian system prompt. Indexing reads a file, picks one of two shared
 * document ids from its name, has the fragmentation service split it, and replaces the stored
 * fragments and file metadata. GeneratePreEmbeddingsAsync writes the same fragments to JSON, which
 * LoadFromPreGeneratedAsync later reads back into the store without fragmenting again.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Infrastructure;
using WelveLia.AI.Infrastructure.Constants;
using WelveLia.AI.Models;
using Pgvector;

namespace WelveLia.AI.Services
{
    /// <summary>
    /// Service for knowledge base operations including document indexing and retrieval
    /// </summary>
    public class KnowledgeBaseService : IKnowledgeBaseService
    {
        /// <summary>
        /// Holds the fragment records, their search and the per-file metadata; every read and write
        /// of stored fragments in this class goes through it.
        /// </summary>
        private readonly IVectorStoreService _vectorStore;
        /// <summary>
        /// Used for question embeddings, answer completion and token counting;
        /// BuildContextFromFragments and TruncateToTokens measure all their limits with its
        /// GetTokenCount.
        /// </summary>
        private readonly ILLMService _llmService;
        /// <summary>
        /// Each caller here drops fragments it returns without an embedding, so only embedded
        /// fragments reach the store or the JSON file.
        /// </summary>
        private readonly IDocumentFragmentationService _fragmentationService;
        private readonly ILogger<KnowledgeBaseService> _logger;

        /// <summary>
        /// Keeps the injected services as given; the class holds no other state, so concurrent
        /// calls share only these services.
        /// </summary>
        public KnowledgeBaseService(
            IVectorStoreService vectorStore,
            ILLMService llmService,
            IDocumentFragmentationService fragmentationService,
            ILogger<KnowledgeBaseService> logger)
        {
            _vectorStore = vectorStore;
            _llmService = llmService;
            _fragmentationService = fragmentationService;
            _logger = logger;
        }

        /// <summary>
        /// Search knowledge base and generate answer using retrieved context
        /// </summary>
        public async Task<string> SearchAndAnswerAsync(
            string question,
            int topK = 8,
            string language = "ru",
            Guid? filterDocumentId = null,
            CancellationToken cancellationToken = default)
        {
            // Every failure, whether from the embedding call, the search or the completion, is
            // logged with the question and rethrown; only an empty search result and a null answer
            // are turned into fixed text.
            try
            {
                // The language argument only narrows the search to fragments of that language, and
                // topK caps how many the search may return; the prompts below stay Russian
                // whatever language is passed.
                _logger.LogInformation("Searching knowledge base for question: {Question}", question);


                // 1. Generate embedding for the question
               var aiSr= await _llmService.GetEmbeddings(question, cancellationToken);

                // 2. Perform hybrid vector search
                var searchResults = await _vectorStore.HybridSearchAsync(
                    queryText: question,
                    queryEmbedding: aiSr.embeddings,
                    limit: topK,
                    filterDocumentId: filterDocumentId,
                    filterLang: language,
                    ftWeight: 1.0f,
                    semanticWeight: 1.0f,
                    ct: cancellationToken);

                // The search result is materialized once so it can be tested for emptiness, read
                // for its first entry and walked again by BuildContextFromFragments without
                // repeating the search.
                var searchResultsList = searchResults.ToList();
                if (!searchResultsList.Any())
                {
                    _logger.LogWarning("No results found in knowledge base for question: {Question}", question);
                    // With nothing found the LLM is not called at all, so the caller gets this
                    // fixed reply instead of an answer built on an empty context.
                    return "К сожалению, я не нашел информации по вашему вопросу в базе знаний.";
                }

                _logger.LogInformation(
                    "Found {Count} fragments via hybrid search. Top score: {Score:F4} (FT: {FtRank:F4}, Sem: {SemRank:F4})",
                    searchResultsList.Count,
                    searchResultsList.First().score,
                    searchResultsList.First().ftRank,
                    searchResultsList.First().semRank);

                // 3. Build context from retrieved fragments with token management
                // Leave room for prompt, question, and response
                const int maxContextTokens = 6000;
                // Fragments are added in search order until the cap is hit, so a later fragment is
                // cut or dropped before an earlier one.
                var context = BuildContextFromFragments(searchResultsList, maxContextTokens);

                // 4. Generate answer using LLM
                var systemPrompt = @"Ты - помощник по процессному управлению WelveLia.
Твоя задача - отвечать на вопросы пользователя на основе предоставленных выдержек из базы знаний.

Правила:
1. Отвечай только на основе предоставленного контекста
2. Если в контексте нет ответа на вопрос, честно скажи об этом
3. Ссылайся на разделы документации, когда это уместно
4. Отвечай на русском языке, четко и структурированно
5. Если вопрос требует пошаговых инструкций, используй нумерованный список";

                // The context is placed before the question in the user message, while the
                // answering rules travel separately as the system prompt passed to Complete.
                var userMessage = $@"Контекст из базы знаний:
{context}

Вопрос пользователя:
{question}

Пожалуйста, ответь на вопрос на основе предоставленного контекста.";

                var answer = await _llmService.Complete(
                    prompt: userMessage,
                    systemContext: systemPrompt,
                    options: null,
                    cancellationToken: cancellationToken);

                _logger.LogInformation(
                    "Successfully generated answer for question: {Question}",
                    question);

                // A null completion becomes a fixed fallback message, so this method never returns
                // null.
                return answer ?? "Не удалось сформировать ответ.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error searching knowledge base for question: {Question}",
                    question);
                // A bare throw keeps the original stack trace, so callers see the same exception
                // after it has been logged here.
                throw;
            }
        }

        /// <summary>
        /// Index a single document file
        /// </summary>
        public async Task IndexDocumentAsync(
            string filePath,
            string language = "ru",
            CancellationToken cancellationToken = default)
        {
            // Declared before the try so both name-based branches can assign it; it is only read
            // inside the try.
            Guid documentId;
            try
            {
                _logger.LogInformation("Indexing document: {FilePath}", filePath);

                // A missing file throws, unlike an empty one, so IndexDocumentsAsync counts it as
                // an error rather than a success.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"Document file not found: {filePath}");
                }

                // 1. Read document content
                var markdownContent = await File.ReadAllTextAsync(filePath, cancellationToken);

                // An empty or whitespace-only file returns before anything is fragmented or
                // deleted, so fragments stored earlier for this path stay as they were.
                if (string.IsNullOrWhiteSpace(markdownContent))
                {
                    _logger.LogWarning("Document is empty: {FilePath}", filePath);
                    return;
                }

                // 2. Generate document ID using constants
                var fileName = Path.GetFileName(filePath).ToLowerInvariant();

                // Determine if this is user documentation (pixpm.md, documentation.md) or knowledge base (other files)
                if(fileName.Contains("documentation") || fileName.Contains("pixpm"))
                {
                    // Matching is by substring on the lowercased name, so "EvvivioPM.md" and
                    // "old-documentation.md" both map here. Every other file shares the single
                    // knowledge-base id.
                    documentId = AiServiceConstants.DocumentTypes.DocumentationDocumentId;
                }
                else
                {
                    // The chosen id is stamped on every fragment record and on the metadata, which
                    // is what lets LoadFromPreGeneratedAsync later clear stored fragments by id.
                    documentId = AiServiceConstants.DocumentTypes.KnowledgeBaseDocumentId;
                }

              

                // The SHA-256 taken next is of the decoded text, not the raw file bytes, and this
                // method only stores it in the metadata without comparing it. As a result, an
                // unchanged file is re-fragmented and re-embedded on every call.
                _logger.LogInformation("Indexing document with DocumentId: {DocumentId}, File: {FileName}", documentId, fileName);

                // 3. Compute file hash for change detection
                var fileHash = ComputeSha256Hash(markdownContent);

                // 4. Fragment the document using hybrid approach
                var fragments = await _fragmentationService.FragmentDocumentAsync(
                    documentId,
                    markdownContent,
                    language,
                    cancellationToken);

                // In the conversion that follows, a fragment whose embedding is null or empty is
                // dropped, a null SectionPath becomes an empty array and a null Meta becomes the
                // JSON text "{}".
                _logger.LogInformation(
                    "Document fragmented into {Count} fragments: {FilePath}",
                    fragments.Count,
                    filePath);

                // 5. Convert to DocFragmentRecord with embeddings
                var records = fragments
                     .Where(fragment => 
                            fragment.Embedding != null && 
                            fragment.Embedding.ToArray().Length> 0) // Only fragments with valid embeddings
                    .Select(fragment => new DocFragmentRecord
                    {
                        Id = fragment.Id,
                        DocumentId = documentId,
                        Lang = language,
                        Kind = fragment.Kind,
                        SectionPath = fragment.SectionPath?.ToArray() ?? Array.Empty<string>(),
                        ContentMd = fragment.ContentMd,
                        ContentPlain = fragment.ContentPlain,
                        Meta = fragment.Meta ?? "{}",
                        Embedding = new ReadOnlyMemory<float>(fragment.Embedding.ToArray())
                    })
                    .ToList();

                // 6. Delete existing fragments for this file and upsert the new ones to vector store
                if (records.Count > 0)
                {
                    // Old fragments are deleted through this file's path, and only once new
                    // fragments with embeddings exist: if this branch is skipped, or fragmentation
                    // throws, they stay and no metadata is written. If the upsert throws, the
                    // deleted fragments are not restored.
                    await _vectorStore.DeleteByFilePathAsync(filePath, cancellationToken);
                    await _vectorStore.UpsertAsync(records, cancellationToken);

                    _logger.LogInformation(
                        "Indexed {Count} fragments for document: {FilePath}",
                        records.Count,
                        filePath);

                    // 7. Update file metadata
                    var metadata = new IndexedFileMetadata
                    {
                        Id = Guid.NewGuid(),
                        FilePath = filePath,
                        FileHash = fileHash,
                        LastIndexedAt = DateTime.UtcNow,
                        FragmentCount = records.Count,
                        Language = language,
                        DocumentId = documentId
                    };

                    // Metadata is written last, after the upsert has returned, with a fresh Guid
                    // and the count of records actually passed to the store.
                    await _vectorStore.UpsertFileMetadataAsync(metadata, cancellationToken);
                }
                else
                {
                    _logger.LogWarning(
                        "No fragments with embeddings found for document: {FilePath}",
                        filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error indexing document: {FilePath}",
                    filePath);
                // Rethrown after logging, so a failure inside IndexDocumentsAsync is logged once
                // here and again by that method's own catch.
                throw;
            }
        }

        /// <summary>
        /// Index multiple documents
        /// </summary>
        public async Task IndexDocumentsAsync(
            IEnumerable<string> filePaths,
            string language = "ru",
            CancellationToken cancellationToken = default)
        {
            // The paths are copied to a list first so the count can be logged and the input
            // sequence is enumerated only once.
            var fileList = filePaths.ToList();
            _logger.LogInformation(
                "Starting batch indexing of {Count} documents",
                fileList.Count);

            var successCount = 0;
            var errorCount = 0;

            // Files are indexed one at a time, in the given order.
            foreach (var filePath in fileList)
            {
                try
                {
                    await IndexDocumentAsync(filePath, language, cancellationToken);
                    successCount++;
                }
                catch (Exception ex)
                {
                    // Any exception is caught here, cancellation included, so the loop goes on to
                    // the next path and the method returns normally; callers learn of failures
                    // only from the logged counts.
                    errorCount++;
                    _logger.LogError(ex,
                        "Failed to index document: {FilePath}",
                        filePath);
                }
            }

            _logger.LogInformation(
                "Batch indexing completed. Success: {SuccessCount}, Errors: {ErrorCount}",
                successCount,
                errorCount);
        }

        /// <summary>
        /// Build context string from search results with token limit awareness
        /// </summary>
        private string BuildContextFromFragments(
            IEnumerable<(DocFragmentRecord Fragment, double FullTextRank, double SemanticSimilarity, double CombinedScore)> searchResults,
            int maxTokens = 6000)
        {
            // Each fragment becomes a numbered header, with its section path joined by " > " when
            // it has one, followed by its plain text and a blank line.
            var context = new System.Text.StringBuilder();
            var totalTokens = 0;
            var fragmentIndex = 0;

            foreach (var result in searchResults)
            {
                var fragment = result.Fragment;
                // The index is increased before the limit check, so the logged count includes the
                // fragment that ended the loop, whether it was truncated or skipped.
                fragmentIndex++;

                // Build fragment header
                var fragmentHeader = fragment.SectionPath != null && fragment.SectionPath.Length > 0
                    ? $"[Фрагмент #{fragmentIndex}] Раздел: {string.Join(" > ", fragment.SectionPath)}\n"
                    : $"[Фрагмент #{fragmentIndex}]\n";

                // Count tokens for this fragment
                var headerTokens = _llmService.GetTokenCount(fragmentHeader);
                // Header and text are counted separately because the overflow branch below needs
                // the header cost on its own to work out how much text still fits.
                var contentTokens = _llmService.GetTokenCount(fragment.ContentPlain);
                var totalFragmentTokens = headerTokens + contentTokens + 1; // +1 for separator

                // Check if adding this fragment would exceed the limit
                if (totalTokens + totalFragmentTokens > maxTokens)
                {
                    // Add a truncated part of the fragment if enough room is left
                    var remainingTokens = maxTokens - totalTokens - headerTokens;
                    // Example with the default 6000 cap: 5800 tokens used and a 10-token header
                    // leave 190, so the fragment is cut to fit about 190 tokens. With 5960 used,
                    // only 30 remain, the fragment is skipped and the loop stops.
                    if (remainingTokens <= 50)
                    {
                        break;
                    }

                    context.Append(fragmentHeader);
                    context.AppendLine(TruncateToTokens(fragment.ContentPlain, remainingTokens));
                    // At most one fragment is ever truncated: after it the loop ends, even if
                    // later fragments are short enough to fit.
                    break;
                }

                // Add fragment to context
                context.Append(fragmentHeader);
                context.AppendLine(fragment.ContentPlain);
                context.AppendLine();

                // Only fragments added whole are counted into the running total; a truncated
                // fragment is never added to it.
                totalTokens += totalFragmentTokens;
            }

            _logger.LogDebug(
                "Built context from {Count} fragments, total tokens: ~{Tokens}",
                fragmentIndex,
                totalTokens);

            return context.ToString();
        }

        /// <summary>
        /// Truncate text to fit within a token limit using binary search for efficiency
        /// </summary>
        private string TruncateToTokens(string text, int maxTokens)
        {
            // Null or empty text gives an empty string without any token counting, and text
            // already within the limit comes back whole, without the ellipsis.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // If already within limit, return as-is
            if (_llmService.GetTokenCount(text) <= maxTokens)
                return text;

            // Binary search for maximum length that fits within token limit
            var left = 0;
            // The search runs over prefix lengths from 0 to text.Length and relies on a longer
            // prefix never having fewer tokens than a shorter one. Each step costs one
            // GetTokenCount call, so about log2 of the length calls in all.
            var right = text.Length;
            var result = text;

            while (left < right)
            {
                // Rounding mid up keeps the range shrinking when left and right differ by one:
                // with left 4 and right 5, mid is 5. Rounding down would give 4 and set left to 4
                // again without end.
                var mid = (left + right + 1) / 2;
                var truncated = text.Substring(0, mid);
                var tokenCount = _llmService.GetTokenCount(truncated);

                // A fitting prefix becomes the best result so far and the search moves right;
                // otherwise all lengths from mid upward are ruled out.
                if (tokenCount <= maxTokens)
                {
                    result = truncated;
                    left = mid;
                }
                else
                {
                    right = mid - 1;
                }
            }

            // Try to end at a sentence or word boundary
            var lastPeriod = result.LastIndexOf('.');
            // Example: for a 1000-character cut with its last period at index 850, 850 > 800, so
            // the text ends just after that period. With the period at index 700 it is ignored,
            // and a space after index 900 is tried instead.
            if (lastPeriod > result.Length * 0.8) // Only if period is near the end
            {
                result = result.Substring(0, lastPeriod + 1);
            }
            else
            {
                var lastSpace = result.LastIndexOf(' ');
                if (lastSpace > result.Length * 0.9) // Only if space is very close to the end
                {
                    result = result.Substring(0, lastSpace);
                }
            }

            // The ellipsis is added after the token check, so the returned text can exceed
            // maxTokens by the tokens of "...".
            return result + "...";
        }




        /// <summary>
        /// Compute SHA256 hash of content for change detection
        /// </summary>
        private static string ComputeSha256Hash(string content)
        {
            // The hash is taken over the UTF-8 bytes of the string and returned as 64 lowercase
            // hex characters, so the same text always yields the same value.
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            var hash = sha256.ComputeHash(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Load and index documents from pre-generated embeddings JSON file
        /// </summary>
        public async Task<bool> LoadFromPreGeneratedAsync(
            string embeddingsJsonPath,
            CancellationToken cancellationToken = default)
        {
            // Expected problems with the file (missing, empty, wrong version, unparsable JSON, no
            // usable embeddings) return false; any other exception is logged and rethrown.
            try
            {
                if (!File.Exists(embeddingsJsonPath))
                {
                    _logger.LogWarning(
                        "Pre-generated embeddings file not found: {Path}",
                        embeddingsJsonPath);
                    return false;
                }

                _logger.LogInformation(
                    "Loading pre-generated embeddings from: {Path}",
                    embeddingsJsonPath);

                // Read and parse JSON
                var jsonContent = await File.ReadAllTextAsync(embeddingsJsonPath, cancellationToken);
                // Deserialize runs with default options, so JSON property names must match the
                // PreGeneratedEmbeddings properties case for case, as GeneratePreEmbeddingsAsync
                // writes them with default naming.
                var preGenerated = System.Text.Json.JsonSerializer.Deserialize<PreGeneratedEmbeddings>(jsonContent);

                if (preGenerated == null || preGenerated.Fragments.Count == 0)
                {
                    _logger.LogWarning(
                        "Pre-generated embeddings file is empty or invalid: {Path}",
                        embeddingsJsonPath);
                    return false;
                }

                // Only version 1 is accepted, the version GeneratePreEmbeddingsAsync writes. The
                // count is checked first, so an empty file of another version is reported as
                // empty.
                if (preGenerated.Version != 1)
                {
                    _logger.LogWarning(
                        "Unsupported pre-generated embeddings version {Version}, expected 1: {Path}",
                        preGenerated.Version,
                        embeddingsJsonPath);
                    return false;
                }

                // The delete that follows is keyed on the document id read from the file rather
                // than on a path, and it runs before the fragments are filtered.
                _logger.LogInformation(
                    "Loaded {Count} pre-generated fragments for document {DocumentId} (hash: {Hash})",
                    preGenerated.Fragments.Count,
                    preGenerated.DocumentId,
                    preGenerated.SourceHash);

                // Delete existing fragments for this document type
                await _vectorStore.DeleteByDocumentIdAsync(
                    preGenerated.DocumentId,
                    cancellationToken);

                // Convert pre-generated fragments to DocFragmentRecord
                var records = preGenerated.Fragments
                    .Where(fragment => fragment.Embedding != null && fragment.Embedding.Length > 0)
                    .Select(fragment => new DocFragmentRecord
                    {
                        Id = fragment.Id,
                        DocumentId = preGenerated.DocumentId,
                        Lang = preGenerated.Language,
                        Kind = fragment.Kind,
                        SectionPath = fragment.SectionPath ?? Array.Empty<string>(),
                        ContentMd = fragment.ContentMd,
                        ContentPlain = fragment.ContentPlain,
                        Meta = fragment.Meta ?? "{}",
                        Embedding = new ReadOnlyMemory<float>(fragment.Embedding)
                    })
                    .ToList();

                // If no fragment has an embedding, false is returned after the delete above has
                // already run, and nothing is upserted or recorded in metadata.
                if (records.Count == 0)
                {
                    _logger.LogWarning(
                        "No valid fragments with embeddings in pre-generated file: {Path}",
                        embeddingsJsonPath);
                    return false;
                }

                // Upsert fragments to database
                await _vectorStore.UpsertAsync(records, cancellationToken);

                // Update file metadata
                var metadata = new IndexedFileMetadata
                {
                    Id = Guid.NewGuid(),
                    FilePath = embeddingsJsonPath,
                    FileHash = preGenerated.SourceHash,
                    LastIndexedAt = DateTime.UtcNow,
                    FragmentCount = records.Count,
                    Language = preGenerated.Language,
                    DocumentId = preGenerated.DocumentId
                };

                // The metadata points at the JSON file's path but carries the source document's
                // hash taken from the file, not a hash of the JSON itself.
                await _vectorStore.UpsertFileMetadataAsync(metadata, cancellationToken);

                _logger.LogInformation(
                    "Successfully loaded {Count} fragments from pre-generated file: {Path}",
                    records.Count,
                    embeddingsJsonPath);

                return true;
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Parse errors are reported as false rather than thrown; since this catch comes
                // first, the general catch below never sees them.
                _logger.LogError(ex,
                    "Failed to parse pre-generated embeddings JSON: {Path}",
                    embeddingsJsonPath);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error loading pre-generated embeddings: {Path}",
                    embeddingsJsonPath);
                throw;
            }
        }

        /// <summary>
        /// Generate pre-embeddings file from a markdown document (utility for development)
        /// </summary>
        public async Task<PreGeneratedEmbeddings> GeneratePreEmbeddingsAsync(
            string documentPath,
            string? outputPath = null,
            string language = "ru",
            string embeddingModel = "unknown",
            CancellationToken cancellationToken = default)
        {
            // Unlike IndexDocumentAsync, an empty document throws here, and nothing is written to
            // the vector store; the result only goes to a JSON file and back to the caller.
            if (!File.Exists(documentPath))
            {
                throw new FileNotFoundException($"Document file not found: {documentPath}");
            }

            _logger.LogInformation(
                "Generating pre-embeddings for document: {Path}",
                documentPath);

            // 1. Read document content
            var markdownContent = await File.ReadAllTextAsync(documentPath, cancellationToken);

            if (string.IsNullOrWhiteSpace(markdownContent))
            {
                throw new InvalidOperationException($"Document is empty: {documentPath}");
            }

            // 2. Generate document ID using constants
            var fileName = Path.GetFileName(documentPath).ToLowerInvariant();

            // Use same logic as IndexDocumentAsync
            Guid documentId;
            // This id rule has to stay in step with IndexDocumentAsync, since
            // LoadFromPreGeneratedAsync deletes and stores by the id written here.
            if (fileName.Contains("documentation") || fileName.Contains("pixpm"))
            {
                documentId = AiServiceConstants.DocumentTypes.DocumentationDocumentId;
            }
            else
            {
                documentId = AiServiceConstants.DocumentTypes.KnowledgeBaseDocumentId;
            }

            // 3. Compute file hash
            var fileHash = ComputeSha256Hash(markdownContent);

            // 4. Fragment the document
            var fragments = await _fragmentationService.FragmentDocumentAsync(
                documentId,
                markdownContent,
                language,
                cancellationToken);

            // EmbeddingDimensions is read from the first fragment before filtering, so it is 0
            // when that fragment has no embedding, even if later ones do.
            _logger.LogInformation(
                "Generated {Count} fragments for document: {Path}",
                fragments.Count,
                documentPath);

            // 5. Convert to PreGeneratedEmbeddings
            var result = new PreGeneratedEmbeddings
            {
                Version = 1,
                SourceHash = fileHash,
                SourceFileName = Path.GetFileName(documentPath),
                GeneratedAt = DateTime.UtcNow,
                EmbeddingModel = embeddingModel,
                EmbeddingDimensions = fragments.FirstOrDefault()?.Embedding?.ToArray().Length ?? 0,
                Language = language,
                DocumentId = documentId,
                Fragments = fragments
                    .Where(fragment => fragment.Embedding != null && fragment.Embedding.ToArray().Length > 0)
                    .Select(fragment => new PreGeneratedFragment
                    {
                        Id = fragment.Id,
                        Kind = fragment.Kind,
                        ContentMd = fragment.ContentMd,
                        ContentPlain = fragment.ContentPlain,
                        SectionPath = fragment.SectionPath ?? Array.Empty<string>(),
                        Meta = fragment.Meta ?? "{}",
                        Embedding = fragment.Embedding.ToArray()
                    })
                    .ToList()
            };

            // 6. Save to file
            var finalOutputPath = outputPath ?? Path.ChangeExtension(documentPath, ".embeddings.json");
            // Without an outputPath the file goes beside the source: Path.ChangeExtension turns
            // docs/guide.md into docs/guide.embeddings.json, and WriteAllTextAsync replaces any
            // file already there.
            var jsonOptions = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false // Compact format for smaller file size
            };

            var json = System.Text.Json.JsonSerializer.Serialize(result, jsonOptions);
            await File.WriteAllTextAsync(finalOutputPath, json, cancellationToken);

            // The logged size is json.Length, the number of UTF-16 characters in the string.
            _logger.LogInformation(
                "Saved pre-generated embeddings ({Count} fragments, {Size} bytes) to: {Path}",
                result.Fragments.Count,
                json.Length,
                finalOutputPath);

            // The returned object holds only the filtered fragments, the same content that was
            // saved to the file.
            return result;
        }
    }
}
