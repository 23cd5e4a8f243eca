/*
 * Adapts a remote LLM service to the engine and embedding interfaces by forwarding each call to
 * one BELDAVIORestClient, created in the constructor and shared by all methods. Most methods only
 * check their input, shape options or prompts, and pass them on. Embedding vectors come back as
 * floats and are widened to doubles. AnswerQuestionByMap builds a Russian instruction prompt from
 * the diagram elements, or asks for a summary when the question is blank. CompleteChat records the
 * model's reply in the caller's message list, so the next call on that list carries the whole
 * conversation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Embeddings;
using Embeddings.Models;
using GPT.Core;
using GPT.Core.Models;
using EVVIVIO.GPT.Engine.Core;
using EVVIVIO.GPT.Engine.Core.Models.Chat;
using EVVIVIO.GPT.Engine.Core.Models.Functions;

namespace EVVIVIO.GPT.Engine;

public class BELDAVIOEngine : IGPTEngine, IEmbeddingEngine
{
    private readonly BELDAVIORestClient _gptConnection;

    /// <summary>
    /// timeoutMS goes to the REST client, which applies it to its HttpClient for every request; the
    /// default 100000 ms is 100 seconds.
    /// </summary>
    public BELDAVIOEngine(string serviceUrl, int timeoutMS = 100000)
    {
        _gptConnection = new BELDAVIORestClient(serviceUrl, timeoutMS);
    }

    /// <summary>
    /// Wraps the text in a one-item list and returns the first vector of the batch call, so a
    /// single request carries it.
    /// </summary>
    public async Task<VectorEmbeddings> GetEmbeddings(string text,
        CancellationToken cancellationToken = default) =>
        (await GetEmbeddings([text], cancellationToken)).First();

    /// <summary>
    /// Each response item's float vector is converted element by element to double, e.g. [0.5f, 1f]
    /// becomes [0.5, 1.0], keeping the service's order.
    /// </summary>
    public async Task<List<VectorEmbeddings>> GetEmbeddings(List<string> list,
        CancellationToken cancellationToken = default) =>
        (await _gptConnection.GetEmbeddings(list, cancellationToken))
        .Select(x => new VectorEmbeddings(x.Embeddings.Select(fl => (double)fl).ToList()))
        .ToList();

    /// <summary>
    /// Only Temperature and TopP from the options are sent, under the keys "temperature" and
    /// "top_p"; a null systemContext is sent as an empty string by the client.
    /// </summary>
    public async Task<string> CompleteQuery(string query, GPTQueryOptions options = new GPTQueryOptions(),
        string? systemContext = null, CancellationToken cancellationToken = default)
    {
        return await _gptConnection
            .Complete(query, systemContext,
                new Dictionary<string, object>()
                {
                    { "temperature", options.Temperature },
                    { "top_p", options.TopP }
                }
                , cancellationToken);
    }

    public Task<string> CompleteQueryChat(IEnumerable<ChatMessageModel> messages, GPTQueryOptions options,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Rejects empty text and a null or empty entity map before any request is made; notation is
    /// passed through unchecked.
    /// </summary>
    public async Task<string> BuildProcessMap(string text, string notation, Dictionary<string, string> entitites,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException(nameof(text));
        }

        if (entitites == null || entitites.Count == 0)
        {
            throw new ArgumentException("Entities can't be empty!");
        }

        return await _gptConnection.BuildMapFromText(text, notation, entitites, cancellationToken);
    }

    public async Task<string> AnswerQuestionByMap(string question, string processName, string notation, string elements,
        CancellationToken cancellationToken = default)
    {
        // The $$ raw string turns {{notation}}, {{processName}} and {{elements}} into
        // interpolation holes, so the diagram data is embedded in the instruction text.
        var instructs = $$"""
                          Вы являетесь профессиональной системой для анализа бизнес-процессов в нотации {{notation}}.

                          Ваша цель - проанализировать элементы схемы процесса и ответить на вопросы.
                          Отвечайте только на основе представленной схемы. Постарайтесь ответить как можно точнее и кратче.
                          Отвечайте только на основе представленных элементов диаграммы. Отвечай только на языке запроса.
                          Элементы схемы расположены в бизнес-процессе - {{processName}}
                          Элементы на диаграмме:
                          {{elements}}

                          """;
        // This literal has no $ prefix, so {{question}} stays as plain text until Replace puts the
        // question in.
        string promptMask = """

                            ### Запрос: 
                            {{question}}

                            ### Результат:
                            """.Replace("{{question}}", question);
        // A null, empty or whitespace question switches to a summary request: process name,
        // notation and elements are serialized to one JSON object and sent instead of the prompts.
        if (string.IsNullOrWhiteSpace(question))
        {
            return await _gptConnection.GetSummaryMap(
                System.Text.Json.JsonSerializer.Serialize(
                    new
                    {
                        ProcessName = processName,
                        Notation = notation,
                        Elements = elements
                    }),
                cancellationToken);
        }

        // instructs fills the client's text parameter (sent as "instructions") and promptMask
        // fills its question parameter (sent as "prompt").
        return await _gptConnection.AnswerQuestionByMap(instructs, promptMask, cancellationToken);
    }

    public async Task<string> AnswerQuestionAboutProduct(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException(nameof(text));
        }

        return await _gptConnection.AnswerQuestionAboutProduct(text, cancellationToken);
    }

    public async Task<string> SummaryText(string text, string questions, CancellationToken cancellationToken = default)
    {
        throw new Exception();
    }

    /// <summary>
    /// GetHypotheses and ClassifyUserEvents both post the caller's prepared JSON unchanged to the
    /// same generic request endpoint.
    /// </summary>
    public async Task<string> GetHypotheses(string jsonPrompt, CancellationToken cancellationToken)
    {
        return await _gptConnection.GetGptResponseOnPrompt(jsonPrompt, cancellationToken);
    }

    public async Task<string> ClassifyUserEvents(string jsonPrompt, CancellationToken cancellationToken)
    {
        return await _gptConnection.GetGptResponseOnPrompt(jsonPrompt, cancellationToken);
    }

    public async Task<string> CompleteChat(List<ChatMessage> chatMessages, GPTQueryOptions options = new GPTQueryOptions(),
        CancellationToken cancellationToken = default)
    {
        if (chatMessages?.Count == 0)
            throw new ArgumentException("Messages can't be empty.", nameof(chatMessages));

        // Sends the history as it stands, so the new reply is not part of the request.
        var complete = await _gptConnection
                .CompleteChat(chatMessages,
                new Dictionary<string, object>()
                {
                    { "temperature", options.Temperature },
                    { "top_p", options.TopP }
                }
                , cancellationToken);
        
        // Appending the assistant reply changes the caller's list; callers reusing the list send
        // it back as context next time.
        chatMessages.Add(ChatMessage.CreateAssistantMessage(complete));

        return complete;
    }

    /// <summary>
    /// Both lists go to the client, which rejects an empty functions or messages list; the result
    /// names the chosen function and its string arguments.
    /// </summary>
    public async Task<SelectedFunction> ChatRequestWithFunctions(List<Function> functions,List<ChatMessage> messages, CancellationToken cancellationToken = default)
        => await _gptConnection
            .ChatRequestWithFunctions(functions, messages, cancellationToken);
}
