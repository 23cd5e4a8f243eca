using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Naming;
using WelveLia.TaskMining.Engine.Operations;
using Xunit;

namespace WelveLia.Tests.TaskMiningEngine;

public class NamingTests
{
    private static Operation Op(int id, params int[] letters) =>
        new(id, "Продажи", letters, 5, 0.5, [1L], 1, 1, [], []);

    private static readonly IReadOnlyList<Operation> Operations = [Op(3, 1, 2, 3), Op(4, 2, 3, 4)];
    private static readonly IReadOnlyDictionary<int, string> Letters = new Dictionary<int, string> { [1] = "Открыть заявку" };

    private sealed class ScriptedChat(Func<string, string> answer) : IChatClient
    {
        public List<string> Prompts { get; } = [];

        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            var prompt = string.Join("\n", messages.Select(message => message.Text));
            Prompts.Add(prompt);
            return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, answer(prompt))));
        }

        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    [Fact]
    public async Task A_fenced_answer_with_titled_ids_names_the_operations()
    {
        var chat = new ScriptedChat(_ => "```json\n{\"names\": {\"Операция 3\": \"Оформить заявку\", \"4\": \"Проверить заявку\", \"99\": \"Чужая\"}}\n```");
        var (names, summary) = await OperationNamer.NameAsync(Operations, Letters, chat, new NamingSettings(), CancellationToken.None);

        Assert.Equal("Оформить заявку", names[3]);
        Assert.Equal("Проверить заявку", names[4]);
        Assert.Equal((2, 0, 0), (summary.NamedOperationCount, summary.FailedBatchCount, summary.SkippedOperationCount));
        Assert.Contains("1. Открыть заявку", chat.Prompts[0]);
    }

    [Fact]
    public async Task An_answer_that_is_not_json_fails_the_batch_after_the_attempts()
    {
        var chat = new ScriptedChat(_ => "Не могу ответить");
        var (names, summary) = await OperationNamer.NameAsync(Operations, Letters, chat, new NamingSettings { MaxAttempts = 1 }, CancellationToken.None);

        Assert.Empty(names);
        Assert.Equal((1, 2), (summary.FailedBatchCount, summary.SkippedOperationCount));
        Assert.StartsWith("Продажи batch 1", Assert.Single(summary.FailureReasons));
        Assert.Single(chat.Prompts);
    }

    [Fact]
    public async Task Without_a_chat_model_every_batch_fails_and_nothing_is_named()
    {
        var (names, summary) = await OperationNamer.NameAsync(Operations, Letters, null!, new NamingSettings(), CancellationToken.None);
        Assert.Empty(names);
        Assert.Contains("naming is off", Assert.Single(summary.FailureReasons));
    }

    [Fact]
    public async Task A_prompt_override_replaces_the_built_in_prompt()
    {
        var chat = new ScriptedChat(_ => "{}");
        var settings = new NamingSettings
        {
            MaxAttempts = 1,
            PromptOverrides = new Dictionary<string, string> { ["name_patterns_draft"] = "СВОЙ ПРОМПТ {operations} {taken}" },
        };
        await OperationNamer.NameAsync(Operations, Letters, chat, settings, CancellationToken.None);
        Assert.All(chat.Prompts, prompt => Assert.StartsWith("СВОЙ ПРОМПТ ### Операция", prompt));
    }

    [Fact]
    public async Task A_zero_batch_size_is_rejected_before_any_request()
    {
        var chat = new ScriptedChat(_ => "{}");
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            OperationNamer.NameAsync(Operations, Letters, chat, new NamingSettings { OperationBatchSize = 0 }, CancellationToken.None));
        Assert.Empty(chat.Prompts);
    }
}
