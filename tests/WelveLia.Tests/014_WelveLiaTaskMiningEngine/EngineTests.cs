using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Apply;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Running;
using WelveLia.TaskMining.Engine.Vectors;
using Xunit;

namespace WelveLia.Tests.TaskMiningEngine;

public class EngineTests
{
    private static readonly DateTime Day0 = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    private static readonly (string Type, string Process, string Window, string Control, string Leaf)[][] Blocks =
    [
        [
            ("click", "crm.exe", "CRM - Заявки", "Button", "Button[@Name='Новая заявка']"),
            ("typeinto", "crm.exe", "CRM - Заявки", "Edit", "Edit[@Name='Клиент']"),
            ("click", "crm.exe", "CRM - Заявки", "ComboBox", "ComboBox[@Name='Приоритет']"),
            ("click", "crm.exe", "CRM - Заявки", "Button", "Button[@Name='Сохранить']"),
        ],
        [
            ("click", "excel.exe", "Отчёт.xlsx - Excel", "Button", "Button[@Name='Обновить']"),
            ("click", "excel.exe", "Отчёт.xlsx - Excel", "TabItem", "TabItem[@Name='Итоги']"),
            ("click", "excel.exe", "Отчёт.xlsx - Excel", "Button", "Button[@Name='Отправить']"),
        ],
    ];

    // One trace a day: a CRM request and a spreadsheet report, in an order that changes from day
    // to day, each followed by mail that differs every time.
    internal static List<RawEvent> Day(long traceId, int day)
    {
        var events = new List<RawEvent>();
        var time = Day0.AddDays(day);
        for (var round = 0; round < 10; round++, time = time.AddMinutes(3))
        {
            var block = Blocks[(day * 7 + round * round) % 5 < 3 ? 0 : 1];
            for (var step = 0; step < block.Length; step++, time = time.AddSeconds(15))
            {
                var (type, process, window, control, leaf) = block[step];
                events.Add(new RawEvent(traceId, time, type, process, window, control, type == "typeinto" ? "Иванов" : "",
                    $"/Window[@Name='{window}']/Pane[@AutomationId='main']/{leaf}"));
            }
            var mail = $"Письмо {day}-{round}";
            events.Add(new RawEvent(traceId, time, "click", "outlook.exe", "Входящие - Outlook", "ListItem", mail,
                $"/Window[@Name='Входящие - Outlook']/List/ListItem[@Name='{mail}']"));
        }
        return events;
    }

    [Fact]
    public async Task Trains_on_a_few_days_then_applies_the_model_to_a_new_day()
    {
        var store = new MemoryVectorStore();
        var embedder = new TrigramEmbedder();
        var chat = new PromptEchoChat();
        var training = Enumerable.Range(0, 6).SelectMany(day => Day(day + 1, day)).ToList();
        var departments = Enumerable.Range(1, 7).ToDictionary(id => (long)id, _ => "Продажи");

        var result = await EngineTrainer.TrainAsync(
            new TrainingRequest(new ListSource(training), departments, EngineSettings.Defaults, "trigram-16"),
            new TrainingDependencies(store, embedder, chat), NullRunProgress.Instance, CancellationToken.None);

        Assert.Equal(16, result.Embedding.Dimension);
        Assert.NotEmpty(result.ModelArtifact);
        Assert.NotEmpty(result.Rows.Operations);
        Assert.Contains(result.Rows.Letters, letter => letter.Name.Contains("Сохранить"));
        Assert.All(result.Rows.Operations, operation => Assert.StartsWith("Операция ", operation.Name));
        Assert.True(chat.Calls > 0);

        var applied = await DayApplier.ApplyAsync(result.Model, new ListSource(Day(7, 6)), departments,
            new Dictionary<string, int>(), store, embedder, CancellationToken.None);

        Assert.NotEmpty(applied.OperationDays);
        Assert.Contains(applied.TraceOperations, row => row.TraceId == 7);
    }

    [Fact]
    public async Task A_second_training_reuses_the_stored_vectors()
    {
        var store = new MemoryVectorStore();
        var embedder = new TrigramEmbedder();
        var events = Enumerable.Range(0, 6).SelectMany(day => Day(day + 1, day)).ToList();
        var request = new TrainingRequest(new ListSource(events), new Dictionary<long, string>(), EngineSettings.Defaults, "trigram-16");
        var dependencies = new TrainingDependencies(store, embedder, new PromptEchoChat());

        var first = await EngineTrainer.TrainAsync(request, dependencies, NullRunProgress.Instance, CancellationToken.None);
        var second = await EngineTrainer.TrainAsync(request, dependencies, NullRunProgress.Instance, CancellationToken.None);

        Assert.True(first.Embedding.Computed > 0);
        Assert.Equal((first.Embedding.Computed, 0), (second.Embedding.Reused, second.Embedding.Computed));
    }

    internal sealed class ListSource(IReadOnlyList<RawEvent> events) : IEventSource
    {
        public async IAsyncEnumerable<RawEvent> ReadAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var item in events) yield return item;
            await Task.CompletedTask;
        }
    }

    internal sealed class MemoryVectorStore : IVectorStore
    {
        private readonly Dictionary<string, float[]> vectors = new(StringComparer.Ordinal);

        public Task<IReadOnlySet<string>> FindStoredAsync(IReadOnlyCollection<string> hashes, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlySet<string>>(hashes.Where(vectors.ContainsKey).ToHashSet(StringComparer.Ordinal));

        public Task<int?> StoredDimensionAsync(CancellationToken cancellationToken) =>
            Task.FromResult(vectors.Count == 0 ? (int?)null : vectors.Values.First().Length);

        public Task<IReadOnlyDictionary<string, float[]>> ReadAsync(IReadOnlyCollection<string> hashes, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyDictionary<string, float[]>>(hashes.Where(vectors.ContainsKey).Distinct().ToDictionary(hash => hash, hash => vectors[hash]));

        public Task AppendAsync(IReadOnlyList<string> hashes, IReadOnlyList<float[]> values, CancellationToken cancellationToken)
        {
            for (var i = 0; i < hashes.Count; i++) vectors[hashes[i]] = values[i];
            return Task.CompletedTask;
        }

        public Task RetainOnlyAsync(IReadOnlyCollection<string> hashes, CancellationToken cancellationToken)
        {
            foreach (var hash in vectors.Keys.Except(hashes).ToList()) vectors.Remove(hash);
            return Task.CompletedTask;
        }

        public Task ForgetModelAsync(CancellationToken cancellationToken)
        {
            vectors.Clear();
            return Task.CompletedTask;
        }
    }

    // Character trigrams hashed into 16 buckets, so similar texts get near vectors.
    internal sealed class TrigramEmbedder : IEmbeddingGenerator<string, Embedding<float>>
    {
        public Task<GeneratedEmbeddings<Embedding<float>>> GenerateAsync(IEnumerable<string> values,
            EmbeddingGenerationOptions? options = null, CancellationToken cancellationToken = default)
        {
            var result = new GeneratedEmbeddings<Embedding<float>>();
            foreach (var text in values)
            {
                var vector = new float[16];
                for (var i = 0; i + 3 <= text.Length; i++)
                    vector[(text[i] * 31 + text[i + 1] * 7 + text[i + 2]) % 16] += 1;
                var norm = MathF.Sqrt(vector.Sum(x => x * x));
                result.Add(new Embedding<float>(vector.Select(x => norm > 0 ? x / norm : 0).ToArray()));
            }
            return Task.FromResult(result);
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    // Answers every naming prompt from the prompt itself: each "### <kind> <id>" block gets a
    // name built from its kind, its id and the first quoted caption in the block.
    internal sealed class PromptEchoChat : IChatClient
    {
        public int Calls;

        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Calls);
            var prompt = string.Join("\n", messages.Select(message => message.Text));
            var names = new Dictionary<string, string>();
            foreach (var block in prompt.Split("### ").Skip(1))
            {
                var header = Regex.Match(block, @"^(?:(\w+) )?(\d+)");
                var caption = Regex.Match(block, "«([^»]+)»");
                var kind = header.Groups[1].Success ? header.Groups[1].Value : Regex.Match(block, @"Техническое имя: (\S+)").Groups[1].Value;
                names[header.Groups[2].Value] = kind == "Кластер"
                    ? $"Нажатие {(caption.Success ? caption.Groups[1].Value : "кнопки")} {header.Groups[2].Value}"
                    : $"{kind} {header.Groups[2].Value}";
            }
            var key = prompt.Contains("\"systems\"") ? "systems" : "names";
            return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant,
                JsonSerializer.Serialize(new Dictionary<string, object> { [key] = names }))));
        }

        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages,
            ChatOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }
}
