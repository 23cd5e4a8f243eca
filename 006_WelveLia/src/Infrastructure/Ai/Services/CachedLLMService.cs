/*
 * Sends prompts to a chat model and turns text into embedding vectors, using
 * Microsoft.Extensions.AI clients that a factory builds on each call from runtime settings. There
 * are three completion paths: a plain prompt with an optional image, a SemanticKernel chat
 * history, and a JSON reply matched to a schema. Each builds a message list and a ChatOptions,
 * takes MaxOutputTokens from the settings provider, forwards caller options and sends one request.
 * Embeddings pass through a cache service keyed by a SHA-256 hash of the text; single texts use
 * get-or-create, and batches check the cache per item and then make one generator call for the
 * misses. The Kernel-based members throw NotSupportedException, and the fields are set only in the
 * constructor.
 */
#pragma warning disable SKEXP0001

using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.AI.Services;
using System.Text;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.Interfaces.Ai;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// LLM Service with in-memory caching - maintains compatibility with ILLMService interface
/// </summary>
public class CachedLLMService : ILLMService
{
    /// <summary>
    /// Builds the chat client and the embedding generator and reports the completion provider name;
    /// it is asked again on every call, since no client is kept in a field.
    /// </summary>
    private readonly IAiServiceFactory _aiServiceFactory;
    /// <summary>
    /// Holds EmbeddingCacheEntry values under keys from GenerateEmbeddingCacheKey, shared by
    /// GetEmbeddings and GetEmbeddingsBatch.
    /// </summary>
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Read on every completion call so that a configured MaxOutputTokens reaches ChatOptions.
    /// </summary>
    private readonly IAiSettingsProvider _aiSettingsProvider;
    private readonly ILogger<CachedLLMService> _logger;

    public CachedLLMService(
        IAiServiceFactory aiServiceFactory,
        ICacheService cacheService,
        IAiSettingsProvider aiSettingsProvider,
        ILogger<CachedLLMService> logger)
    {
        _aiServiceFactory = aiServiceFactory;
        _cacheService = cacheService;
        _aiSettingsProvider = aiSettingsProvider;
        _logger = logger;
    }

    /// <summary>
    /// Throws on any access, so callers must use the factory-built chat client instead of a Kernel.
    /// </summary>
    public Microsoft.SemanticKernel.Kernel SemanticKernel => throw new NotSupportedException("SemanticKernel is not available in runtime configuration mode. Use IAiServiceFactory instead.");

    /// <summary>
    /// Fixed value that does not read settings; the completion methods take their output limit from
    /// the settings provider instead.
    /// </summary>
    public int MaxTokens => 4096; // Реализация свойства из интерфейса ILLMService

    public ChatCompletionService GetNewChatCompletionService()
    {
        // Always throws; no ChatCompletionService is produced by this class.
        throw new NotSupportedException("ChatCompletionService is not available in runtime configuration mode. Use IAiServiceFactory.CreateChatClientAsync() instead.");
    }

    public async Task<string> Complete(string prompt, string systemContext = "", Dictionary<string, object>? options = default, byte[]? imageData = null, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the empty-prompt test, so a cancelled token throws even
        // for an empty prompt.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(prompt))
        {
            // A null, empty or whitespace prompt returns null before any client is created or
            // settings are read.
            return null;
        }

        try
        {
            // Используем IAiServiceFactory для создания ChatClient с runtime настройками
            var chatClient = await _aiServiceFactory.CreateChatClientAsync(cancellationToken);
            // A missing client is logged here and again by the catch below, then surfaces to the
            // caller as InvalidOperationException.
            if (chatClient == null)
            {
                _logger.LogError("ChatClient is not available. Check AI Completion settings in database.");
                throw new InvalidOperationException("ChatClient is not configured");
            }

            // Message order is system (only when systemContext has non-whitespace text) followed
            // by a single user message.
            var messages = new List<ChatMessage>();
            
            if (!string.IsNullOrWhiteSpace(systemContext))
            {
                messages.Add(new ChatMessage(ChatRole.System, systemContext));
            }
            
            // Добавляем изображение, если оно предоставлено
            if (imageData != null && imageData.Length > 0)
            {
                // Для изображений используем AIContent с TextPart и ImagePart
                var contents = new List<AIContent>
                {
                    new TextContent(prompt),
                    new DataContent(imageData, "image/jpeg")
                };
                // Text and image go in one user message, and the bytes are labelled image/jpeg
                // whatever their real format; CompleteStructured labels its images image/png.
                messages.Add(new ChatMessage(ChatRole.User, contents));
            }
            else
            {
                messages.Add(new ChatMessage(ChatRole.User, prompt));
            }

            // Настраиваем опции для Microsoft.Extensions.AI.ChatClient
            var chatOptions = new ChatOptions();
            
            // Устанавливаем MaxOutputTokens из настроек
            var aiSettings = await _aiSettingsProvider.GetAiSettingsAsync(cancellationToken);
            // With null settings or a null Completion, the lifted comparison is false, so
            // MaxOutputTokens stays unset and the client default applies; a configured 0 is
            // skipped the same way.
            if (aiSettings?.Completion?.MaxOutputTokens > 0)
            {
                chatOptions.MaxOutputTokens = aiSettings.Completion.MaxOutputTokens;
            }
            
            // Добавляем дополнительные опции
            if (options?.Any() == true)
            {
                // Entries with null values are dropped; for {"top_k": 40, "stop": null} only top_k
                // is forwarded. The query is lazy and is enumerated once by Any and again by the
                // dictionary constructor.
                var additionalProps = options
                    .Where(x => x.Value != null)
                    .Select(x => new KeyValuePair<string, object?>(x.Key, x.Value));
                
                if (additionalProps.Any())
                {
                    // Keys are forwarded unchanged as provider-specific properties; nothing is
                    // mapped onto typed ChatOptions fields in this method.
                    chatOptions.AdditionalProperties = new AdditionalPropertiesDictionary(additionalProps);
                }
            }

            // Выполняем completion
            var response = await chatClient.GetResponseAsync(messages, chatOptions, cancellationToken);
            
            var text = response?.Text;
            
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogWarning("ChatClient returned empty response for Complete");
                // An empty or whitespace reply is treated as no answer, so it is logged as a
                // warning and null is returned.
                return null;
            }
            
            _logger.LogDebug("Received response: {ContentLength} chars", text.Length);
            return text;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation and the unconfigured-client case, is logged
            // and rethrown with its original stack.
            _logger.LogError(ex, "Error in Complete");
            throw;
        }
    }

    /// <summary>
    /// Комплитит текст используя ChatHistory (старый API от Kernel)
    /// </summary>
    public async Task<string?> CompleteChat(
        Microsoft.SemanticKernel.ChatCompletion.ChatHistory chatHistory,
        Dictionary<string, object>? options = default,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A null or empty history returns null without contacting the factory.
        if (chatHistory == null || chatHistory.Count == 0)
        {
            return null;
        }

        try
        {
            // Используем IAiServiceFactory для создания ChatClient с runtime настройками
            var chatClient = await _aiServiceFactory.CreateChatClientAsync(cancellationToken);
            if (chatClient == null)
            {
                _logger.LogError("ChatClient is not available. Check AI Completion settings in database.");
                throw new InvalidOperationException("ChatClient is not configured");
            }

            // Конвертируем ChatHistory из Microsoft.SemanticKernel в Microsoft.Extensions.AI
            var messages = new List<ChatMessage>();
            foreach (var msg in chatHistory)
            {
                // SemanticKernel role labels are compared as exact lowercase strings, and any
                // other label becomes User; for example, a "tool" message is sent as a user
                // message.
                var role = msg.Role.Label switch
                {
                    "system" => ChatRole.System,
                    "user" => ChatRole.User,
                    "assistant" => ChatRole.Assistant,
                    _ => ChatRole.User
                };
                // Only the message's Content string is carried over; other items in a history
                // message are not copied.
                messages.Add(new ChatMessage(role, msg.Content));
            }

            // Настраиваем опции для Microsoft.Extensions.AI.ChatClient
            var chatOptions = new ChatOptions();
            
            // Устанавливаем MaxOutputTokens из настроек
            var aiSettings = await _aiSettingsProvider.GetAiSettingsAsync(cancellationToken);
            // Same settings rule as in Complete: the value is set only when it is present and
            // greater than zero.
            if (aiSettings?.Completion?.MaxOutputTokens > 0)
            {
                chatOptions.MaxOutputTokens = aiSettings.Completion.MaxOutputTokens;
            }
            
            // Добавляем дополнительные опции
            if (options?.Any() == true)
            {
                var additionalProps = options
                    .Where(x => x.Value != null)
                    .Select(x => new KeyValuePair<string, object?>(x.Key, x.Value));
                
                if (additionalProps.Any())
                {
                    chatOptions.AdditionalProperties = new AdditionalPropertiesDictionary(additionalProps);
                }
            }

            // Выполняем completion
            var response = await chatClient.GetResponseAsync(messages, chatOptions, cancellationToken);
            
            // Unlike Complete, an empty or whitespace reply is returned as it is, without a
            // warning.
            return response?.Text;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in CompleteChat");
            throw;
        }
    }

    /// <summary>
    /// Gets completion with structured JSON output following a specified schema
    /// </summary>
    /// <typeparam name="T">Expected response type</typeparam>
    /// <param name="prompt">The prompt text</param>
    /// <param name="systemContext">System context for common instructions (sent separately from user prompt)</param>
    /// <param name="schema">JSON schema for response (optional - can generate automatically)</param>
    /// <param name="options">Additional completion options</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="imageData">Optional image data to include in the request (for vision models like GPT-4o, Claude 3, etc.)</param>
    /// <returns>Deserialized response object</returns>
    public async Task<T?> CompleteStructured<T>(
        string prompt,
        string systemContext = "",
        string? schema = null,
        Dictionary<string, object>? options = null,
        CancellationToken cancellationToken = default,
        byte[]? imageData = null) where T : class
    {
        // As in Complete, cancellation is checked first and an empty prompt returns null.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        try
        {
            // Используем IAiServiceFactory для создания ChatClient с runtime настройками
            var chatClient = await _aiServiceFactory.CreateChatClientAsync(cancellationToken);
            if (chatClient == null)
            {
                _logger.LogError("ChatClient is not available. Check AI Completion settings in database.");
                throw new InvalidOperationException("ChatClient is not configured");
            }

            // Определяем провайдера для выбора формата response_format
            var provider = await _aiServiceFactory.GetCurrentCompletionProviderAsync(cancellationToken);
            // The provider name is compared case-insensitively, so "Ollama" and "OLLAMA" both
            // choose the Ollama rules below.
            var isOllama = string.Equals(provider, "ollama", StringComparison.OrdinalIgnoreCase);

            var messages = new List<ChatMessage>();
            var chatOptions = new ChatOptions();

            // Устанавливаем MaxOutputTokens из настроек
            var aiSettings = await _aiSettingsProvider.GetAiSettingsAsync(cancellationToken);
            if (aiSettings?.Completion?.MaxOutputTokens > 0)
            {
                chatOptions.MaxOutputTokens = aiSettings.Completion.MaxOutputTokens;
            }

            // Переопределяем из options если предоставлены (приоритет конкретного запроса над глобальными настройками)
            if (options != null)
            {
                // A per-request limit overrides the settings only if the value is a boxed int
                // above zero; with settings at 4096 and max_output_tokens = 2000 the request uses
                // 2000, but a long or a string "2000" is ignored.
                if (options.TryGetValue("max_output_tokens", out var maxTokens) && maxTokens is int tokens && tokens > 0)
                {
                    chatOptions.MaxOutputTokens = tokens;
                }
                // Temperature is read only when boxed as double and is then narrowed to float; a
                // float or int value is ignored here and also dropped by the filter further down.
                if (options.TryGetValue("temperature", out var temp) && temp is double temperature)
                {
                    chatOptions.Temperature = (float)temperature;
                }
            }

            // Для Ollama: проверяем необходимость fallback
            bool needOllamaFallback = isOllama && 
                                      !string.IsNullOrWhiteSpace(schema) &&
                                      SchemaContainsUnsupportedFeatures(schema);

            // The fallback applies only when the provider is Ollama, a schema is given, and its
            // text contains "$ref", "$defs" or "definitions" in quotes, matched case-insensitively
            // anywhere, including inside descriptions.
            if (needOllamaFallback)
            {
                // Fallback: добавляем схему в промпт вместо native response_format
                var schemaInPrompt = ExtractSchemaForPrompt(schema!);
                // In fallback mode the caller's systemContext and the schema instruction are
                // merged into one system message, with the context first.
                var jsonInstruction = string.IsNullOrWhiteSpace(systemContext)
                    ? $"You must respond with valid JSON that matches this schema. Use EXACTLY these field names (case-sensitive):\n{schemaInPrompt}"
                    : $"{systemContext}\n\nYou must respond with valid JSON that matches this schema. Use EXACTLY these field names (case-sensitive):\n{schemaInPrompt}";
                messages.Add(new ChatMessage(ChatRole.System, jsonInstruction));
                // Используем простой JSON mode вместо строгой схемы
                chatOptions.ResponseFormat = ChatResponseFormat.Json;
                // Plain JSON mode asks only for JSON, so matching the schema depends on the prompt
                // text and on the deserialization below.
                _logger.LogDebug("Using Ollama fallback mode (schema in prompt) due to unsupported schema features");
            }
            else
            {
                // Стандартный режим: системный контекст + нативный JSON Schema
                if (!string.IsNullOrWhiteSpace(systemContext))
                {
                    // Outside fallback mode, systemContext is sent unchanged as its own system
                    // message.
                    messages.Add(new ChatMessage(ChatRole.System, systemContext));
                }

                // Устанавливаем ResponseFormat с JSON Schema
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    // An invalid schema string throws JsonException here, which the outer catch
                    // logs as a deserialization failure before rethrowing.
                    var schemaJson = JsonSerializer.Deserialize<JsonElement>(schema);
                    
                    // Extract schema name and schema content from Python-style schema format
                    var schemaName = "structured_response";
                    var schemaContent = schemaJson;
                    
                    // Accepts either a wrapper like {"name": "invoice", "schema": {...}}, which
                    // yields name "invoice" and the inner schema, or a bare schema, which keeps
                    // the whole element under "structured_response"; a null name also keeps the
                    // default.
                    if (schemaJson.TryGetProperty("name", out var nameElement))
                    {
                        schemaName = nameElement.GetString() ?? schemaName;
                    }
                    if (schemaJson.TryGetProperty("schema", out var schemaElement))
                    {
                        schemaContent = schemaElement;
                    }
                    
                    // Native JSON Schema mode is used for every provider except the Ollama
                    // fallback case.
                    chatOptions.ResponseFormat = ChatResponseFormat.ForJsonSchema(schemaContent, schemaName);
                    _logger.LogDebug("Using JSON Schema response format: {SchemaName}", schemaName);
                }
            }

            // Обработка мультимодальных сообщений
            if (imageData != null && imageData.Length > 0)
            {
                // Для vision моделей (GPT-4o, Claude 3, и т.д.)
                // Используем DataContent для base64 изображения
                messages.Add(new ChatMessage(ChatRole.User, new List<AIContent>
                {
                    new TextContent(prompt),
                    new DataContent(imageData, "image/png")
                }));
            }
            else
            {
                // The user message always comes after any system message; with image bytes it
                // holds both the text and the image, labelled image/png.
                messages.Add(new ChatMessage(ChatRole.User, prompt));
            }

            // Добавляем дополнительные опции (исключаем уже установленные)
            if (options?.Any() == true)
            {
                // Keys already applied, plus "response_format", are dropped so they cannot reach
                // the provider a second time; the keys are compared case-sensitively, and null
                // values are dropped as well.
                var filteredOptions = options.Where(x =>
                    x.Key != "response_format" &&
                    x.Key != "max_output_tokens" &&
                    x.Key != "temperature" &&
                    x.Value != null);
                
                if (filteredOptions.Any())
                {
                    // Используем AdditionalProperties для передачи доп. параметров
                    if (chatOptions.AdditionalProperties == null)
                    {
                        // Created only when at least one option remains, so a request whose
                        // options were all filtered out leaves AdditionalProperties null.
                        chatOptions.AdditionalProperties = new AdditionalPropertiesDictionary();
                    }
                    foreach (var option in filteredOptions)
                    {
                        // The indexer overwrites, so each key ends up holding the caller's value.
                        chatOptions.AdditionalProperties[option.Key] = option.Value;
                    }
                }
            }

            // Выполняем completion
            var response = await chatClient.GetResponseAsync(messages, chatOptions, cancellationToken);
            
            var text = response?.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogWarning("ChatClient returned empty response for CompleteStructured");
                // An empty or whitespace reply returns null before any parsing is tried.
                return null;
            }

            _logger.LogDebug("Received structured response: {ContentLength} chars", text.Length);

            // Десериализуем JSON ответ
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            // Property names match case-insensitively, so "Title" in the reply fills a Title or
            // title member; if parsing throws, ExtractJsonObject is tried once, and only a
            // non-null result that differs from the raw text is parsed again, otherwise the
            // JsonException propagates.
            try
            {
                // A reply that is the JSON literal null deserializes to null instead of throwing.
                return JsonSerializer.Deserialize<T>(text, jsonOptions);
            }
            catch (JsonException) when (WelveLia.AI.Services.StructuredChatCompletion.ExtractJsonObject(text) is { } extracted && extracted != text)
            {
                // Some providers wrap the JSON in prose/fences despite response_format.
                // Extract the JSON object and retry once.
                return JsonSerializer.Deserialize<T>(extracted, jsonOptions);
            }
        }
        catch (JsonException jsonEx)
        {
            // Reached when the schema cannot be parsed or when both parse attempts fail; other
            // exceptions go to the general catch below.
            _logger.LogError(jsonEx, "Failed to deserialize structured response");
            throw;
        }
        catch (Exception ex)
        {
            // Covers client, settings and transport failures, which are logged and rethrown
            // unchanged.
            _logger.LogError(ex, "Error in CompleteStructured");
            throw;
        }
    }

    /// <summary>
    /// Estimates the token count of text from its length
    /// </summary>
    public int GetTokenCount(string text) => text.Length / 3;

    /// <summary>
    /// Estimates embedding vector for text asynchronously (using in-memory cache)
    /// </summary>
    /// <param name="text">Text to encode</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Tuple containing dimensions and embedding vector (0 and empty array if unavailable)</returns>
    public async Task<(int dimensions, float[] embeddings)> GetEmbeddings(string text, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace text returns (0, empty array) without touching the cache or
        // the generator.
        if (string.IsNullOrWhiteSpace(text))
        {
            return (0, Array.Empty<float>());
        }

        // Генерируем детермированный ключ кэша на основе SHA256 хэша контента
        var cacheKey = GenerateEmbeddingCacheKey(text);

        try
        {
            // Используем CacheService с TTL из констант
            var cachedResult = await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    // This delegate builds the entry stored under the hash key; the log line
                    // labels the case a cache miss.
                    _logger.LogDebug("Cache miss for embedding. Text length: {Length}", text.Length);
                    
                    // Используем runtime-конфигурацию через IAiServiceFactory
                    var embeddingGenerator = await _aiServiceFactory.CreateEmbeddingGeneratorAsync(cancellationToken);
                    // An unconfigured generator throws inside the delegate, so nothing is stored
                    // and the outer catch logs and rethrows.
                    if (embeddingGenerator == null)
                    {
                        _logger.LogError("EmbeddingGenerator is not available. Check AI Embedding settings in database.");
                        throw new InvalidOperationException("EmbeddingGenerator is not configured");
                    }

                    // The text is sent as a one-element batch, and only the first returned
                    // embedding is used.
                    var generatorResponse = await embeddingGenerator.GenerateAsync(
                        new[] { text },
                        null,
                        cancellationToken);

                    // A null response or one with no embeddings is an error rather than an empty
                    // result.
                    var firstEmbedding = generatorResponse?.FirstOrDefault();
                    if (firstEmbedding == null)
                    {
                        _logger.LogError("EmbeddingGenerator returned empty result");
                        throw new InvalidOperationException("EmbeddingGenerator returned empty result");
                    }

                    // The vector is copied into an array, and its length becomes Dimensions; a
                    // 1536-float vector gives (1536, array).
                    var embeddingsVector = firstEmbedding.Vector.ToArray();

                    // Возвращаем кэшируемый результат
                    return new EmbeddingCacheEntry
                    {
                        Dimensions = embeddingsVector.Length,
                        Embeddings = embeddingsVector
                    };
                },
                slidingExpiration: WelveLia.AI.Infrastructure.Constants.AiServiceConstants.Caching.EmbeddingQueryTtl,
                cancellationToken: cancellationToken);

            // A null entry from the cache service becomes (0, empty array) with a warning instead
            // of an exception.
            if (cachedResult != null)
            {
                _logger.LogDebug("Embedding retrieved successfully. Dimensions: {Dimensions}", cachedResult.Dimensions);
                return (cachedResult.Dimensions, cachedResult.Embeddings);
            }

            _logger.LogWarning("Cache returned null for embedding");
            return (0, Array.Empty<float>());
        }
        catch (Exception ex)
        {
            // Any failure in the cache service, the factory or the generator is logged with the
            // text length and rethrown.
            _logger.LogError(ex, "Error getting embeddings for text. Length: {Length}", text.Length);
            throw;
        }
    }

    /// <summary>
    /// Gets embeddings for multiple texts in a batch (using in-memory cache)
    /// </summary>
    /// <param name="texts">Collection of texts to encode</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of embedding results (dimensions, embedding vector) in same order as input</returns>
    public async Task<List<(int dimensions, float[] embeddings)>> GetEmbeddingsBatch(
        IEnumerable<string> texts, 
        CancellationToken cancellationToken = default)
    {
        // The input is materialized once, so the indices stored below refer to this list and a
        // lazy sequence is enumerated only once.
        var textsList = texts.ToList();
        // Holds exactly one entry per input, in input order; misses hold placeholders until phase
        // 3 fills them.
        var results = new List<(int dimensions, float[] embeddings)>();
        
        // Phase 1: Check cache for each text
        var uncachedTexts = new List<string>();
        var uncachedIndices = new List<int>();
        
        // Cache lookups are awaited one at a time, in input order.
        for (int i = 0; i < textsList.Count; i++)
        {
            var text = textsList[i];
            // Uses the same key function as GetEmbeddings, so the single and batch paths share
            // cache entries.
            var cacheKey = GenerateEmbeddingCacheKey(text);

            try
            {
                var cachedEmbedding = await _cacheService.GetAsync<EmbeddingCacheEntry>(cacheKey, cancellationToken);

                if (cachedEmbedding != null)
                {
                    results.Add((cachedEmbedding.Dimensions, cachedEmbedding.Embeddings));
                    _logger.LogDebug("Batch cache hit for index {Index}", i);
                    continue;
                }
                
                // Not in cache - need to fetch
                uncachedTexts.Add(text);
                uncachedIndices.Add(i);
                // Keeps the slot at index i; for inputs [a, b, c] with only b cached,
                // uncachedTexts is [a, c], uncachedIndices is [0, 2] and the results are [default,
                // b, default].
                results.Add(default); // Placeholder, will be replaced
            }
            catch (Exception ex)
            {
                // A cache read failure counts as a miss, so the item is generated again instead of
                // failing the batch.
                _logger.LogError(ex, "Error checking cache for batch item {Index}", i);
                uncachedTexts.Add(text);
                uncachedIndices.Add(i);
                results.Add(default);
            }
        }
        
        // Phase 2: Fetch uncached embeddings in one API call
        if (uncachedTexts.Any())
        {
            // The cached count is the input count minus the misses; for the three-item example
            // this logs 1 cached and 2 needing API calls.
            _logger.LogInformation("Batch embedding: {Cached} cached, {Uncached} need API calls", 
                textsList.Count - uncachedTexts.Count, 
                uncachedTexts.Count);
            
            // Используем runtime-конфигурацию через IAiServiceFactory
            var embeddingGenerator = await _aiServiceFactory.CreateEmbeddingGeneratorAsync(cancellationToken);
            // Not wrapped in a try, so an unconfigured generator fails the whole batch, including
            // items already found in the cache.
            if (embeddingGenerator == null)
            {
                _logger.LogError("EmbeddingGenerator is not available for batch. Check AI Embedding settings in database.");
                throw new InvalidOperationException("EmbeddingGenerator is not configured");
            }
            
            // All misses go to the generator in one call, in the order of uncachedTexts.
            var uncachedEmbeddings = await embeddingGenerator.GenerateAsync(
                uncachedTexts, 
                null, 
                cancellationToken);
            
            // Phase 3: Cache new embeddings and update results
            for (int i = 0; i < uncachedEmbeddings.Count; i++)
            {
                // The i-th returned embedding is paired with the i-th missing text; the loop bound
                // is the returned count, so any slot without a returned embedding keeps its
                // default placeholder.
                var embedding = uncachedEmbeddings[i];
                var data = embedding.Vector.ToArray();
                (int dimensions, float[] embeddings) result = (data.Length, data);
                var originalIndex = uncachedIndices[i];
                var originalText = uncachedTexts[i];
                
                // The result is stored before the cache write, so a failed write does not lose the
                // vector.
                results[originalIndex] = result;
                
                // Cache the result
                try
                {
                    // The key is rebuilt from the original text, so it matches what a later
                    // GetEmbeddings call for the same text computes.
                    var cacheKey = GenerateEmbeddingCacheKey(originalText);
                    var cacheEntry = new EmbeddingCacheEntry
                    {
                        Dimensions = result.dimensions,
                        Embeddings = result.embeddings
                    };
                    
                    await _cacheService.SetAsync(
                        cacheKey,
                        cacheEntry,
                        slidingExpiration: WelveLia.AI.Infrastructure.Constants.AiServiceConstants.Caching.EmbeddingQueryTtl,
                        cancellationToken: cancellationToken);
                }
                catch (Exception ex)
                {
                    // A failed cache write is logged and skipped, and the batch goes on with the
                    // next item.
                    _logger.LogError(ex, "Error caching embedding for batch item {Index}", originalIndex);
                }
            }
        }
        else
        {
            // Reached only when every input, or an empty input, was answered from the cache, so no
            // generator is created.
            _logger.LogInformation("Batch embedding: All {Count} results from cache", textsList.Count);
        }
        
        // Returned in input order, mixing cached and newly generated vectors.
        return results;
    }

    /// <summary>
    /// Генерирует детермированный ключ кэша на основе SHA256 хэша контента
    /// </summary>
    private static string GenerateEmbeddingCacheKey(string text)
    {
        // Hashing the UTF-8 bytes gives the same key for equal text in any process, and the key
        // has a fixed length however long the text is.
        var bytes = Encoding.UTF8.GetBytes(text);
        var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
        // The 32-byte hash becomes 64 lowercase hex characters, added after the "ai:embedding:"
        // prefix.
        var hashString = Convert.ToHexString(hashBytes).ToLowerInvariant();
        
        return $"ai:embedding:{hashString}";
    }

    /// <summary>
    /// Проверяет содержит ли схема неподдерживаемые Ollama функции ($ref, $defs)
    /// </summary>
    private static bool SchemaContainsUnsupportedFeatures(string schema)
    {
        // Ollama не поддерживает $ref и $defs в интерфейсе format
        return schema.Contains("\"$ref\"", StringComparison.OrdinalIgnoreCase) ||
               schema.Contains("\"$defs\"", StringComparison.OrdinalIgnoreCase) ||
               schema.Contains("\"definitions\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Извлекает содержимое схемы для встраивания в промпт (fallback для Ollama)
    /// </summary>
    private static string ExtractSchemaForPrompt(string schema)
    {
        try
        {
            // The schema is parsed only to unwrap it and reformat it; parse errors are handled by
            // the catch below.
            var jsonElement = JsonSerializer.Deserialize<JsonElement>(schema);
            
            // Если схема в формате { name, schema }, извлекаем только schema
            if (jsonElement.TryGetProperty("schema", out var schemaContent))
            {
                // For a {name, schema} wrapper only the inner schema is shown to the model; the
                // name is not used in fallback mode.
                jsonElement = schemaContent;
            }

            // Indented output puts the schema across several lines inside the prompt text.
            return JsonSerializer.Serialize(jsonElement, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
        }
        catch
        {
            // Any parse or serialize failure returns the original string, so fallback mode still
            // embeds the schema as the caller wrote it.
            return schema;
        }
    }
}
