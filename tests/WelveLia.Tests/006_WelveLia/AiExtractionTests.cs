using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Models;
using WelveLia.AI.Services;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Infrastructure.Ai.Models;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Infrastructure.Caching;
using WelveLia.Infrastructure.Caching.Providers;
using Xunit;

namespace WelveLia.Tests.Server;

public class AiExtractionTests
{
    sealed class Settings(string endpoint) : IAiSettingsProvider
    {
        public Task<AiRuntimeSettings> GetAiSettingsAsync(CancellationToken ct = default) => Task.FromResult(new AiRuntimeSettings
        {
            Enabled = true,
            Completion = new AiProviderSettings { Provider = "openai", Endpoint = endpoint, ModelId = "stand-in", ApiKey = "key" }
        });
        public Task<bool> IsAiEnabledAsync(CancellationToken ct = default) => Task.FromResult(true);
    }

    // The step phase sends the in-scope fragments to the configured model and reads its JSON answer
    // (the stand-in answers with the prompt; the regulation's own JSON is the outermost object in it):
    // steps without a name are dropped, the rest are ordered tasks carrying their fragment ids.
    [Fact]
    public async Task Steps_are_extracted_through_the_configured_chat_model()
    {
        await using var llm = LlmEndpoint.Create(["--urls", "http://127.0.0.1:0"]);
        await llm.StartAsync();
        var services = new ServiceCollection().AddSingleton<IAiSettingsProvider>(new Settings(llm.Urls.First() + "/v1")).BuildServiceProvider();
        var factory = new AiServiceFactory(services, NullLogger<AiServiceFactory>.Instance);
        var cache = new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()), new CacheSyncService());
        var llmService = new LLMService(factory, cache, services.GetRequiredService<IAiSettingsProvider>(), NullLogger<CachedLLMService>.Instance);
        var inScope = new DocFragment { Id = Guid.NewGuid(), Kind = "paragraph",
            ContentPlain = """{"steps":[{"name":" Принять заявку ","description":"Секретарь принимает заявку","fragment_ids":["f1"],"confidence":0.9},{"name":"","description":"","fragment_ids":[],"confidence":0.1},{"name":"Зарегистрировать заявку","description":"","fragment_ids":["f1","f2"],"confidence":0.7}]}""" };
        var outOfScope = new DocFragment { Id = Guid.NewGuid(), Kind = "paragraph", ContentPlain = "Прочее" };
        var boundary = new ProcessBoundary { SubprocessName = "Обработка заявки", InScopeFragmentIds = [inScope.Id] };

        var steps = await new ProcessStepExtractionService(NullLogger<ProcessStepExtractionService>.Instance, llmService)
            .ExtractStepsAsync(boundary, [inScope, outOfScope], default);

        Assert.Equal(["Принять заявку", "Зарегистрировать заявку"], steps.Select(s => s.Name));
        Assert.All(steps, s => Assert.Equal("task", s.Type));
        Assert.Equal([1, 2], steps.Select(s => (int)s.Properties["order"]));
        Assert.Equal(["f1", "f2"], (List<string>)steps[1].Properties["fragment_ids"]);
        Assert.Empty(await new ProcessStepExtractionService(NullLogger<ProcessStepExtractionService>.Instance, llmService)
            .ExtractStepsAsync(new ProcessBoundary { SubprocessName = "Пусто" }, [outOfScope], default));
    }
}
