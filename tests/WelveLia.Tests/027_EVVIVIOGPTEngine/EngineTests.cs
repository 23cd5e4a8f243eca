using System.Net;
using System.Net.Sockets;
using System.Text;
using EVVIVIO.GPT.Engine;
using EVVIVIO.GPT.Engine.Core.Models.Chat;
using EVVIVIO.GPT.Engine.Core.Models.Functions;
using GPT.Core.Models;
using Xunit;

namespace WelveLia.Tests.GptEngine;

// A GPT service on 127.0.0.1 that records each request and answers from the reply function.
sealed class FakeService : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly List<(string Method, string Url, string Body)> Requests = [];
    public string Url { get; }

    public FakeService(Func<string, (int Status, string Body)> reply)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                lock (Requests) Requests.Add((c.Request.HttpMethod, c.Request.RawUrl!, body));
                var (status, text) = reply(c.Request.RawUrl!);
                c.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(text);
                await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public class EngineTests
{
    [Fact]
    public async Task CompleteQuery_posts_prompt_context_and_sampling_options_and_returns_Result()
    {
        using var service = new FakeService(_ => (200, """{"Result":"answer"}"""));
        var engine = new BELDAVIOEngine(service.Url);

        var result = await engine.CompleteQuery("q", GPTQueryOptions.Default, "sys");

        Assert.Equal("answer", result);
        Assert.Equal(("POST", "/api/v1/Base/Request",
            """{"prompt":"q","systemContext":"sys","options":{"temperature":0,"top_p":1}}"""), service.Requests.Single());
    }

    [Fact]
    public async Task CompleteQuery_sends_empty_context_and_needs_the_exact_Result_key()
    {
        using var service = new FakeService(_ => (200, """{"result":"answer"}"""));
        var engine = new BELDAVIOEngine(service.Url);

        await Assert.ThrowsAsync<KeyNotFoundException>(() => engine.CompleteQuery("q", new GPTQueryOptions { Temperature = 0.5f }));
        Assert.Equal("""{"prompt":"q","systemContext":"","options":{"temperature":0.5,"top_p":null}}""", service.Requests.Single().Body);
    }

    [Fact]
    public async Task GetEmbeddings_posts_the_texts_and_widens_the_vectors_in_reply_order()
    {
        using var service = new FakeService(_ => (200,
            """[{"text":"b","embeddings":[0.25,-1]},{"text":"a","embeddings":[0.5]}]"""));
        var engine = new BELDAVIOEngine(service.Url);

        var vectors = await engine.GetEmbeddings(["a", "b"]);

        Assert.Equal(("POST", "/api/v1/Base/Embeddings", """["a","b"]"""), service.Requests.Single());
        Assert.Equal([[0.25, -1.0], [0.5]], vectors.Select(v => v.ToArray()));
    }

    [Fact]
    public async Task Single_text_embedding_takes_the_first_vector_and_an_empty_reply_throws()
    {
        using var service = new FakeService(_ => (200, "[]"));
        var engine = new BELDAVIOEngine(service.Url);

        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.GetEmbeddings("a"));
        Assert.Equal("""["a"]""", service.Requests.Single().Body);
    }

    [Fact]
    public async Task A_non_success_status_throws()
    {
        using var service = new FakeService(_ => (500, "boom"));
        var engine = new BELDAVIOEngine(service.Url);

        await Assert.ThrowsAsync<HttpRequestException>(() => engine.CompleteQuery("q"));
    }

    [Fact]
    public void Only_absolute_http_urls_are_accepted()
    {
        Assert.Throws<Exception>(() => new BELDAVIOEngine("ftp://127.0.0.1/"));
        Assert.Throws<Exception>(() => new BELDAVIOEngine("/relative"));
    }

    [Fact]
    public async Task CompleteChat_posts_the_messages_and_appends_the_reply_as_assistant()
    {
        using var service = new FakeService(_ => (200, """{"Result":"hi"}"""));
        var engine = new BELDAVIOEngine(service.Url);
        var chat = new List<ChatMessage> { ChatMessage.CreateUserMessage("hello") };

        Assert.Equal("hi", await engine.CompleteChat(chat, GPTQueryOptions.Default));

        Assert.Equal(("POST", "/api/v1/Base/ChatRequest",
            """{"messages":[{"Role":"user","Message":"hello"}],"options":{"temperature":0,"top_p":1}}"""), service.Requests.Single());
        Assert.Equal(("assistant", "hi"), (chat[1].Role, chat[1].Message));
    }

    [Fact]
    public async Task ChatRequestWithFunctions_sends_functions_without_handlers_and_reads_the_choice()
    {
        using var service = new FakeService(_ => (200, """{"function":"open","arguments":{"name":"x"}}"""));
        var engine = new BELDAVIOEngine(service.Url);
        var function = new Function { Name = "open", Description = "d", Arguments = [], FunctionExecute = _ => "" };

        var selected = await engine.ChatRequestWithFunctions([function], [ChatMessage.CreateUserMessage("m")]);

        Assert.Equal(("open", "x"), (selected.Function, selected.Arguments["name"]));
        Assert.Equal(("POST", "/api/v1/Base/ChatRequestWithFunctions",
            """{"messages":[{"Role":"user","Message":"m"}],"functions":[{"Name":"open","Description":"d","Arguments":[]}]}"""),
            service.Requests.Single());
    }

    [Fact]
    public async Task BuildProcessMap_posts_text_notation_and_entities_and_needs_entities()
    {
        using var service = new FakeService(_ => (200, "\"map\""));
        var engine = new BELDAVIOEngine(service.Url);

        await Assert.ThrowsAsync<ArgumentException>(() => engine.BuildProcessMap("t", "BPMN", []));
        Assert.Equal("map", await engine.BuildProcessMap("t", "BPMN", new() { ["a"] = "Task" }));
        Assert.Equal(("POST", "/api/v1/MapProcessing/BuildMapFromText",
            """{"text":"t","notation":"BPMN","entities":{"a":"Task"}}"""), service.Requests.Single());
    }

    [Fact]
    public async Task AnswerQuestionByMap_asks_with_instructions_or_summarises_on_a_blank_question()
    {
        using var service = new FakeService(_ => (200, "\"ok\""));
        var engine = new BELDAVIOEngine(service.Url);

        Assert.Equal("ok", await engine.AnswerQuestionByMap("Who signs?", "Buy", "EPC", "E1; E2"));
        Assert.Equal("ok", await engine.AnswerQuestionByMap(" ", "Buy", "EPC", "E1; E2"));

        var (_, askUrl, askBody) = service.Requests[0];
        Assert.Equal("/api/v1/MapProcessing/AnswerQuestionByMap", askUrl);
        var ask = System.Text.Json.JsonDocument.Parse(askBody).RootElement;
        Assert.Contains("EPC", ask.GetProperty("instructions").GetString());
        Assert.Contains("E1; E2", ask.GetProperty("instructions").GetString());
        Assert.Contains("Who signs?", ask.GetProperty("prompt").GetString());
        Assert.Equal(("/api/v1/MapProcessing/GetSummaryMap",
            System.Text.Json.JsonSerializer.Serialize("""{"ProcessName":"Buy","Notation":"EPC","Elements":"E1; E2"}""")),
            (service.Requests[1].Url, service.Requests[1].Body));
    }

    [Fact]
    public async Task AnswerQuestionAboutProduct_sends_the_question_escaped_in_the_query()
    {
        using var service = new FakeService(_ => (200, "\"yes\""));
        var engine = new BELDAVIOEngine(service.Url);

        await Assert.ThrowsAsync<ArgumentException>(() => engine.AnswerQuestionAboutProduct(""));
        Assert.Equal("yes", await engine.AnswerQuestionAboutProduct("a&b?"));
        Assert.Equal(("POST", "/api/v1/MapProcessing/AnswerQuestionAboutProduct?question=a%26b%3F", ""), service.Requests.Single());
    }

    [Fact]
    public async Task Hypotheses_and_event_classification_forward_the_json_and_read_Result_in_any_case()
    {
        using var service = new FakeService(_ => (200, """{"result":"r"}"""));
        var engine = new BELDAVIOEngine(service.Url);

        Assert.Equal("r", await engine.GetHypotheses("""{"Prompt":"p"}""", default));
        Assert.Equal("r", await engine.ClassifyUserEvents("""{"Prompt":"c"}""", default));
        Assert.Equal([("POST", "/api/v1/Base/Request", """{"Prompt":"p"}"""), ("POST", "/api/v1/Base/Request", """{"Prompt":"c"}""")],
            service.Requests);
    }
}
