using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Mcp;
using WelveLia.Application.Interfaces.Ai;
using Xunit;

namespace WelveLia.Tests.AI;

[Collection("LlmEndpoint")]
public class AiAgentClusterTests
{
    private sealed class Settings(AiRuntimeSettings value) : IAiSettingsProvider
    {
        public Task<AiRuntimeSettings> GetAiSettingsAsync(CancellationToken ct = default) => Task.FromResult(value);
        public Task<bool> IsAiEnabledAsync(CancellationToken ct = default) => Task.FromResult(value.Enabled);
    }

    private static async Task<(WebApplication Llm, AiServiceFactory Factory, AiRuntimeSettings Settings)> StartAsync()
    {
        var llm = LlmEndpoint.Create(["--urls", "http://127.0.0.1:0"]);
        await llm.StartAsync();
        var settings = new AiRuntimeSettings
        {
            Enabled = true,
            Completion = new AiProviderSettings { Provider = "OpenAI", ModelId = "m", Endpoint = llm.Urls.First() + "/v1", ApiKey = "k" }
        };
        var services = new ServiceCollection().AddLogging().AddSingleton<IAiSettingsProvider>(new Settings(settings)).BuildServiceProvider();
        return (llm, new AiServiceFactory(services, NullLogger<AiServiceFactory>.Instance), settings);
    }

    [Fact]
    public async Task Factory_builds_the_chat_client_of_the_configured_provider_and_none_when_disabled()
    {
        var (llm, factory, settings) = await StartAsync();
        await using var _ = llm;

        var client = await factory.CreateChatClientAsync();
        var reply = await client!.GetResponseAsync("route the claim to finance");
        Assert.Contains("route the claim to finance", reply.Text);

        settings.Enabled = false;
        Assert.Null(await factory.CreateChatClientAsync());
        settings.Enabled = true;
        settings.Completion.ModelId = null;
        Assert.False(await factory.IsAiConfiguredAsync());
    }

    private sealed record Verdict(string Name, int Count);

    [Fact]
    public async Task Structured_completion_reads_the_json_object_out_of_a_wrapped_reply()
    {
        var (llm, factory, _) = await StartAsync();
        await using var _ = llm;
        var client = (await factory.CreateChatClientAsync())!;

        var result = await StructuredChatCompletion.CompleteWithMetadataAsync<Verdict>(client,
            [new(ChatRole.User, "Here it is: {\"name\":\"late payment\",\"count\":3} — done")], TimeSpan.FromSeconds(20), 500, default);
        Assert.Equal(new Verdict("late payment", 3), result.Value);
        Assert.Equal(ChatFinishReason.Stop, result.FinishReason);

        Assert.Null(await StructuredChatCompletion.CompleteAsync<Verdict>(client, [new(ChatRole.User, "no json here")], TimeSpan.FromSeconds(20), 500, default));
    }

    [Fact]
    public void Operator_rate_limit_delay_comes_from_the_429_error_only()
    {
        Assert.True(McpOperatorService.TryGetRateLimitDelay(
            new InvalidOperationException("call failed", new HttpRequestException("429 Too Many Requests; retry after 2.3 s", null, HttpStatusCode.TooManyRequests)),
            out var delay));
        Assert.Equal(TimeSpan.FromSeconds(2.3), delay);
        Assert.False(McpOperatorService.TryGetRateLimitDelay(new HttpRequestException("502 Bad Gateway"), out _));
    }
}
