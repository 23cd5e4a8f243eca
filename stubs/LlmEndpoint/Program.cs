// Stand-in for an OpenAI-compatible LLM provider: /v1/chat/completions, /v1/embeddings, /v1/models on 127.0.0.1.
// It answers from its input: a tool result is handed back, a user text naming an offered tool calls it
// (arguments: the first JSON object in the text), a JSON schema asked for (response_format) is answered with the first
// object of the user text that is of the schema's form, else with an instance of it whose strings hold the last user text;
// JSON asked for without a schema with the first JSON object of the system text (the form the instructions give),
// anything else with the last user text. A max_tokens asked for, counted in words, cuts the text of such an answer
// (an instance's strings share it).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

LlmEndpoint.Create(args).Run();

public static class LlmEndpoint
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5599");
        var app = builder.Build();
        var model = app.Configuration["Model"] ?? "stand-in";
        app.MapGet("/v1/models", () => Results.Json(new JsonObject { ["object"] = "list", ["data"] = new JsonArray(new JsonObject { ["id"] = model, ["object"] = "model", ["owned_by"] = "local" }) }));
        app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            var req = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
            var (message, finish) = Reply(req);
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var m = req["model"]?.GetValue<string>() ?? model;
            if (req["stream"]?.GetValue<bool>() == true)
            {
                ctx.Response.ContentType = "text/event-stream";
                if (message["tool_calls"] is JsonArray calls)
                    for (var i = 0; i < calls.Count; i++) calls[i]!["index"] = i;
                foreach (var (delta, fin) in new[] { (message, (string?)null), (new JsonObject(), finish) })
                {
                    var chunk = new JsonObject { ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = m, ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = fin }) };
                    await ctx.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
                }
                await ctx.Response.WriteAsync("data: [DONE]\n\n");
                return;
            }
            var prompt = Words(req["messages"]!.ToJsonString());
            var completion = Words(message.ToJsonString());
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = m,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion }
            });
        });
        app.MapPost("/v1/embeddings", async (HttpContext ctx) =>
        {
            var req = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
            var inputs = req["input"] is JsonArray a ? a.Select(x => x!.GetValue<string>()).ToList() : [req["input"]!.GetValue<string>()];
            var dims = req["dimensions"]?.GetValue<int>() ?? 1024; // the width of the server's vector columns (vector(1024))
            var data = new JsonArray();
            for (var i = 0; i < inputs.Count; i++)
                data.Add(new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = new JsonArray(Embed(inputs[i], dims).Select(v => (JsonNode)v).ToArray()) });
            var tokens = inputs.Sum(Words);
            return Results.Json(new JsonObject { ["object"] = "list", ["data"] = data, ["model"] = req["model"]?.GetValue<string>() ?? model, ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens } });
        });
        return app;
    }

    static (JsonObject Message, string Finish) Reply(JsonObject req)
    {
        var messages = req["messages"]!.AsArray();
        var last = messages[^1]!;
        if (last["role"]?.GetValue<string>() == "tool")
            return (new JsonObject { ["role"] = "assistant", ["content"] = Text(last["content"]) }, "stop");
        var user = messages.LastOrDefault(x => x!["role"]?.GetValue<string>() == "user");
        var text = user is null ? "" : Text(user["content"]);
        var budget = (req["max_completion_tokens"] ?? req["max_tokens"])?.GetValue<int>();
        var tool = (req["tools"] as JsonArray)?.Select(t => t!["function"]?["name"]?.GetValue<string>())
            .FirstOrDefault(n => n is not null && text.Contains(n, StringComparison.OrdinalIgnoreCase));
        if (tool is null && req["response_format"]?["json_schema"]?["schema"] is JsonObject schema)
            return (new JsonObject { ["role"] = "assistant", ["content"] = FirstObject(text, o => Fits(o, schema))
                ?? Instance(schema, Cut(text, budget / Math.Max(1, Strings(Instance(schema, "")))))!.ToJsonString() }, "stop");
        var system = string.Join("\n", messages.Where(x => x!["role"]?.GetValue<string>() == "system").Select(x => Text(x!["content"])));
        if (tool is null && req["response_format"]?["type"]?.GetValue<string>() == "json_object" && FirstObject(system, _ => true) is { } form)
            return (new JsonObject { ["role"] = "assistant", ["content"] = form }, "stop");
        if (tool is null)
            return (new JsonObject { ["role"] = "assistant", ["content"] = Cut(text, budget) }, "stop");
        var args = "{}";
        var json = Regex.Match(text, @"\{.*\}", RegexOptions.Singleline);
        if (json.Success)
            try { args = JsonNode.Parse(json.Value)!.AsObject().ToJsonString(); } catch (JsonException) { }
        var call = new JsonObject { ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12], ["type"] = "function", ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = args } };
        return (new JsonObject { ["role"] = "assistant", ["content"] = null, ["tool_calls"] = new JsonArray(call) }, "tool_calls");
    }

    // Content is a string or an array of parts; the text parts are joined.
    static string Text(JsonNode? content) => content switch
    {
        JsonArray parts => string.Join("\n", parts.Select(p => p?["text"]?.GetValue<string>()).Where(t => t is not null)),
        JsonValue v => v.ToString(),
        _ => ""
    };

    // An instance of a JSON schema: strings hold the text, an array one item, an object each of its properties.
    static JsonNode? Instance(JsonNode? schema, string text) => (schema?["type"] as JsonValue)?.GetValue<string>() switch
    {
        "string" => text, "integer" or "number" => 0, "boolean" => true, "null" => null,
        "array" => new JsonArray(Instance(schema!["items"], text)),
        _ => new JsonObject((schema?["properties"] as JsonObject ?? []).Select(p => KeyValuePair.Create(p.Key, Instance(p.Value, text))))
    };

    // How many strings a JSON value holds.
    static int Strings(JsonNode? node) => node switch
    {
        JsonObject o => o.Sum(p => Strings(p.Value)), JsonArray a => a.Sum(Strings),
        JsonValue v => v.GetValueKind() == JsonValueKind.String ? 1 : 0, _ => 0
    };

    // The text up to its (n+1)-th word: whole when it has no more than n.
    static string Cut(string text, int? words) => words is { } n ? Regex.Match(text, $@"^(\W*\w+){{0,{n}}}\W*").Value : text;

    // Whether a JSON value is of a schema's form: its type, an object's keys (the required ones, else all its properties) and values.
    static bool Fits(JsonNode? node, JsonNode? schema) => (schema?["type"] as JsonValue)?.GetValue<string>() switch
    {
        "string" => node?.GetValueKind() == JsonValueKind.String,
        "integer" or "number" => node?.GetValueKind() == JsonValueKind.Number,
        "boolean" => node?.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
        "array" => node is JsonArray items && items.All(item => Fits(item, schema!["items"])),
        "object" => node is JsonObject o && (schema!["required"] as JsonArray ?? new JsonArray((schema["properties"] as JsonObject ?? []).Select(p => (JsonNode?)p.Key).ToArray()))
            .All(k => o.ContainsKey(k!.GetValue<string>())) && o.All(p => schema["properties"]?[p.Key] is not { } property || Fits(p.Value, property)),
        _ => true
    };

    // The first balanced {...} of a text that parses as a JSON object and is of the form asked for.
    static string? FirstObject(string text, Func<JsonObject, bool> form)
    {
        for (var start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
            for (int i = start, depth = 0; i < text.Length; i++)
                if ((depth += text[i] == '{' ? 1 : text[i] == '}' ? -1 : 0) == 0)
                {
                    try { if (JsonNode.Parse(text[start..(i + 1)]) is JsonObject o && form(o)) return o.ToJsonString(); } catch (JsonException) { }
                    break;
                }
        return null;
    }

    static int Words(string s) => Regex.Matches(s, @"\w+").Count;

    // Feature hashing of lower-case words, L2-normalised: texts sharing words lie close.
    static float[] Embed(string text, int dims)
    {
        var v = new float[dims];
        foreach (Match w in Regex.Matches(text.ToLowerInvariant(), @"\w+"))
        {
            var h = 2166136261u;
            foreach (var c in w.Value) h = (h ^ c) * 16777619u;
            v[h % (uint)dims] += (h & 0x80000000) == 0 ? 1 : -1;
        }
        var norm = MathF.Sqrt(v.Sum(x => x * x));
        if (norm > 0) for (var i = 0; i < dims; i++) v[i] /= norm;
        return v;
    }
}
