/*
 * Sends JSON requests over HTTP to a versioned service API and deserializes the answers. The
 * constructor checks the base URL and builds one HttpClient that every call reuses; the controller
 * URI properties combine that URL with "/api/v1/" and a controller name. Each public method builds
 * a POST request to one endpoint of a controller and hands it to GetResponse, which throws on a
 * non-success status and reads the body as JSON. Chat, completion and embedding calls use the Base
 * controller; diagram calls use MapProcessing. Some calls unwrap a "Result" field, while others
 * take the whole body as a JSON string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVVIVIO.GPT.Engine.Core.Models;
using EVVIVIO.GPT.Engine.Core.Models.Chat;
using EVVIVIO.GPT.Engine.Core.Models.Functions;

namespace EVVIVIO.GPT.Engine.Core;

public class BELDAVIORestClient
{
    /// <summary>
    /// Accepts only an absolute http or https URL; anything else, such as a relative path or an ftp
    /// URL, throws before an HttpClient is created.
    /// </summary>
    public BELDAVIORestClient(string url, int timeoutMS = 100_000)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new Exception("Invalid URL: " + url);
        };

        _serviceUri = uri;

        _httpClient = new HttpClient();

        _httpClient.BaseAddress = uri;
        _httpClient.Timeout = TimeSpan.FromMilliseconds(timeoutMS);
    }

    private HttpClient _httpClient { get; }
    private Uri _serviceUri { get; }

    private static readonly string _apiPath = "/api/v1/";

    private Uri _baseControllerUri
    {
        get
        {
            return new Uri(_serviceUri, _apiPath + "Base/");
        }
    }
    private Uri _spaceControllerUri
    {
        get
        {
            return new Uri(_serviceUri, _apiPath + "Space/");
        }
    }
    private Uri _iigorControllerUri
    {
        get
        {
            return new Uri(_serviceUri, _apiPath + "Chat/");
        }
    }
    private Uri _mapProcessingControllerUri
    {
        get
        {
            return new Uri(_serviceUri, _apiPath + "MapProcessing/");
        }
    }
    private Uri _pmControllerUri
    {
        get
        {
            return new Uri(_serviceUri, _apiPath + "ProcessMining/");
        }
    }
    private Uri _webControllerUri
    {
        get
        {
            return new Uri(_serviceUri, _apiPath + "Web/");
        }
    }
    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException on any non-2xx status, so callers only
    /// see deserialized bodies of successful calls. JSON property matching ignores case.
    /// </summary>
    private async Task<T?> GetResponse<T>(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        JsonSerializerOptions? options = new JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true,
            IgnoreReadOnlyFields = false,
            IgnoreReadOnlyProperties = false
        };

        return await JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync(cancellationToken), options, cancellationToken);
    }
    /// <summary>
    /// Rejects a blank prompt; the body holds prompt, systemContext (empty string when null) and
    /// the options map under camelCase names.
    /// </summary>
    public async Task<string> Complete(string prompt, string systemContext, Dictionary<string, object> options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new Exception("Messages to LLM can't be null or empty!");
        }

        var jsonText = JsonSerializer.Serialize(
           new
           {
               prompt = prompt,
               systemContext = systemContext ?? "",
               options = options
           });

        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_baseControllerUri, "Request"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        // The answer must be a JSON object with a "Result" key; indexing a dictionary that lacks
        // it throws KeyNotFoundException.
        var result = await GetResponse<Dictionary<string, string>>(httpRequest, cancellationToken);
        return result["Result"];
    }

    /// <summary>
    /// Messages are serialized with their own Role and Message property names, next to the options
    /// map.
    /// </summary>
    public async Task<string> CompleteChat(List<ChatMessage> messages, Dictionary<string, object> options, CancellationToken cancellationToken)
    {
        if (messages?.Count == 0)
        {
            throw new Exception("Messages to LLM can't be null or empty!");
        }

        var jsonText = JsonSerializer.Serialize(
           new
           {
               messages = messages,
               options = options
           });

        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_baseControllerUri, "ChatRequest"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        var result = await GetResponse<Dictionary<string, string>>(httpRequest, cancellationToken);
        return result["Result"];
    }

    /// <summary>
    /// Posts messages and function definitions in one body; Function.FunctionExecute is excluded by
    /// JsonIgnore, so only name, description and arguments are sent.
    /// </summary>
    public async Task<SelectedFunction> ChatRequestWithFunctions(List<Function> functions, List<ChatMessage> messages, CancellationToken cancellationToken)
    {
        if (functions?.Count == 0)
        {
            throw new Exception("Functions to LLM can't be null or empty!");
        }

        if (messages?.Count == 0)
        {
            throw new Exception("Messages to LLM can't be null or empty!");
        }

        var jsonText = JsonSerializer.Serialize(
            new
            {
                messages = messages,
                functions = functions,
            });

        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_baseControllerUri, "ChatRequestWithFunctions"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        var result = await GetResponse<SelectedFunction>(httpRequest, cancellationToken);
        return result;
    }
    /// <summary>
    /// A null or empty list throws before sending. The body is a bare JSON array, e.g. ["a","b"],
    /// and the reply is one item per string.
    /// </summary>
    public async Task<List<GetEmbeddingsResponseModel>> GetEmbeddings(List<string> strings,
        CancellationToken cancellationToken = default)
    {
        if (strings == null || strings.Count == 0)
        {
            throw new Exception("List of strings is empty!");
        }

        var jsonText = JsonSerializer.Serialize(strings);

        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_baseControllerUri, "Embeddings"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        return await GetResponse<List<GetEmbeddingsResponseModel>>(httpRequest, cancellationToken);
    }

    /// <summary>
    /// The stream is posted as the raw body with no content type set, and the reply is read as a
    /// JSON string.
    /// </summary>
    public async Task<string> RecognizeAudio(Stream audioStream, CancellationToken cancellationToken = default)
    {
        var streamContent = new StreamContent(audioStream);
        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_baseControllerUri, "RecognizeAudio"),
            Method = HttpMethod.Post,
            Content = streamContent
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    /// <summary>
    /// The text is serialized again as a JSON string, so a JSON object built by the caller arrives
    /// as a quoted, escaped string literal.
    /// </summary>
    public async Task<string> GetSummaryMap(string text, CancellationToken cancellationToken)
    {
        var jsonText = JsonSerializer.Serialize(text);
        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_mapProcessingControllerUri, "GetSummaryMap"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    /// <summary>
    /// Text, notation and entities go in one JSON object; the reply is expected to be a JSON
    /// string.
    /// </summary>
    public async Task<string> BuildMapFromText(string text, string notation, Dictionary<string, string> entities,
        CancellationToken cancellationToken = default)
    {
        var jsonText = JsonSerializer.Serialize(
            new
            {
                text = text,
                notation = notation,
                entities = entities
            });

        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_mapProcessingControllerUri, "BuildMapFromText"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    public async Task<string> AnswerQuestionByMap(string text, string question, CancellationToken cancellationToken)
    {
        var jsonText = JsonSerializer.Serialize(
            new
            {
                instructions = text,
                prompt = question
            });

        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_mapProcessingControllerUri, "AnswerQuestionByMap"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    /// <summary>
    /// The caller's JSON is sent as-is to the same endpoint as Complete, and the reply's Result
    /// property is returned; it is null when the body has no such field.
    /// </summary>
    public async Task<string> GetGptResponseOnPrompt(string jsonPrompt, CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_baseControllerUri, "Request"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonPrompt, Encoding.UTF8, "application/json")
        };

        var result = await GetResponse<GPTResponseOnPromptResult>(httpRequest, cancellationToken);
        return result.Result;
    }

    /// <summary>
    /// GenerateSpace and SendRequest post the caller's JSON unchanged to the Space and Chat
    /// controllers and read a JSON string back.
    /// </summary>
    public async Task<string?> GenerateSpace(string jsonPrompt, CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_spaceControllerUri, "create"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonPrompt, Encoding.UTF8, "application/json")
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    public async Task<string?> SendRequest(string jsonPrompt, CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri(_iigorControllerUri, "send"),
            Method = HttpMethod.Post,
            Content = new StringContent(jsonPrompt, Encoding.UTF8, "application/json")
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    /// <summary>
    /// The question travels in the query string, escaped by Uri.EscapeDataString, with no body; a
    /// null text becomes an empty question. The controller URI ends in "/", so the action name is
    /// appended directly.
    /// </summary>
    public async Task<string> AnswerQuestionAboutProduct(string text, CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage()
        {
            RequestUri = new Uri($"{_mapProcessingControllerUri}AnswerQuestionAboutProduct?question={Uri.EscapeDataString(text ?? string.Empty)}", UriKind.RelativeOrAbsolute),
            Method = HttpMethod.Post
        };

        return await GetResponse<string>(httpRequest, cancellationToken);
    }

    private record SendMessageResponse(Guid MessageId, string JobId);

    /// <summary>
    /// Holds the single field read from generic request replies.
    /// </summary>
    private class GPTResponseOnPromptResult
    {
        public string? Result { get; set; }
    }
}
