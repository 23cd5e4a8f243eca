using System.Globalization;
using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Processes;
using WelveLia.TaskMining.Engine.Showcase;
using WelveLia.TaskMining.Engine.Time;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>
/// Применение модели к дню выгрузки: разбор по тем же правилам, что при обучении; преобразование
/// хэшей действий в буквы модели; эмбеддинг хэшей без кэша — в памяти, с записью нового в общую
/// хранилищную копию кэша для версионирования; сопоставление журналу ключей моделей — без его
/// пересборки; привязка хэшей времени трудозатрат к операциям. Тот же код выполняют один день
/// разового применения и каждый день автоматического опроса.
/// </summary>
public static class DayApplier
{
    /// <summary>
    /// Предел разрыва внутри операции (сек., 2 мин.) — тот же, что при обучении.
    /// </summary>
    private const int IdleCapSeconds = 120;

    /// <summary>
    /// Применяет модель к событиям дня. Совпадение версий разбора и токенизации модели с движком
    /// проверяется до любой работы — иначе хэш-кэш записей дня расценивался бы несовместимым.
    /// </summary>
    public static async Task<AppliedDay> ApplyAsync(
        EngineModel model, IEventSource events, IReadOnlyDictionary<long, string> departmentByTrace,
        IReadOnlyDictionary<string, int> hashCache, IVectorStore store, IEmbeddingGenerator<string, Embedding<float>> generator,
        CancellationToken cancellationToken)
    {
        var table = await RawEventTable.LoadAsync(events, cancellationToken);
        // An empty day returns before the version check, so an incompatible model is not rejected
        // when the day has no events.
        if (table.Count == 0) return AppliedDay.Empty;

        EnsureCompatible(model);

        var preprocessed = Preprocessor.Run(table, cancellationToken);
        var log = Tokenizer.Run(preprocessed, cancellationToken);

        // Дневное присвоение букв: наперёд поданные записи кэша — без обращения к сервису вообще
        // (в репертуар — если записи набрано в репертуар заранее, к сервису — новые, без записи
        // в общую версионируемую копию: вернётся при следующем обучении); только новое отображение
        // — в новый кэш дня.
        var letters = await DayLetters.AssignAsync(model, log, preprocessed, hashCache, store, generator, cancellationToken);

        // На каждый след — какие буквы модели представляют его действия (проваленные внутренние
        // не показчики выпадают); тот же разбор следов, что при обучении.
        var (spannedByTrace, eventLetters) = SpannedTraces(model, log, letters, cancellationToken);

        // Ещё не размеченные события дня автоматически группируются правилами указчика; пустое
        // отделение — срез без него.
        var departments = Departments.Resolve(log, departmentByTrace, true, cancellationToken);

        // Сопоставление журналу ключей моделей с учётом отделений: только правила модели, без
        // обучения операций и указчика.
        var matches = LibraryMatcher.Match(spannedByTrace, model.Operations, departments, cancellationToken);

        // На каждую операцию — хэши её буквенных событий по следам по времени начал (ключ по
        // буквам, не по номеру правила): два правила с одним набором букв хэшей не дублируют
        // строку показателей на журнале — пусто у правил, буквы которых день не набрал.
        var eventTimeline = EventTimeline.From(preprocessed);
        var windows = matches
            .Select(match => new OperationWindows(match.OperationId, match.WindowsByTrace))
            .ToList();
        // The same idle cap as in training keeps the attributed times comparable with the trained
        // model.
        var times = TimeAttribution.Attribute(eventTimeline, windows, IdleCapSeconds, cancellationToken);

        // Every trace in the timeline gets a row, including traces with no attributed occurrences,
        // which get an empty list.
        var traceOperations = TraceRows.TraceOperations(
            eventTimeline.TraceIds.Select(traceId => (
                    traceId,
                    times.OccurrencesByTrace.GetValueOrDefault(traceId) ?? Array.Empty<OperationOccurrence>()))
                .ToList());

        var episodeOccurrences = EpisodeOccurrences(
            traceOperations, model.Processes, model.ProcessGapSeconds, model.ProcessMaxForeign, model.ProcessMinOperations,
            cancellationToken);

        return new AppliedDay(
            OperationDays(matches, times.ByOperation),
            traceOperations,
            TraceRows.TraceTimes(times.Traces),
            episodeOccurrences,
            LetterDays(eventLetters),
            letters.NewCacheEntries,
            letters.EmbeddedCount);
    }

    /// <summary>
    /// Модель должна быть обучена под версии всех повторяемых преобразований движка — иначе
    /// хэш-кэш записей дня расценивался бы несовместимым и списывался бы как «новый».
    /// </summary>
    private static void EnsureCompatible(EngineModel model)
    {
        // The literal must equal the engine's preprocessing version; changing one without the
        // other makes every trained model fail here.
        if (model.PreprocessVersion != "1")
            throw new ModelIncompatibleException(
                $"модель обучена при другой версии разбора событий: «{model.PreprocessVersion}», " +
                "движок — «1»; hash-кэш недействителен, нужно переобучение");

        // The same applies to the tokenization version.
        if (model.TokenizeVersion != "1")
            throw new ModelIncompatibleException(
                $"модель обучена при другой версии токенизации: «{model.TokenizeVersion}», " +
                "движок — «1»; hash-кэш недействителен, нужно переобучение");
    }

    /// <summary>
    /// На каждый след — какие буквы модели представляют его действия (проваленные внутренние не
    /// показчики выпадают) плюс плоский список букв дня в порядке положения: те же разбор следов,
    /// что у обучения — одна запись чередуется, не двоится.
    /// </summary>
    private static (List<(long TraceId, IReadOnlyList<SpannedLetter> Spanned)> Traces, List<int> EventLetters) SpannedTraces(
        EngineModel model, TokenizedLog log, DayLetterAssignment letters, CancellationToken cancellationToken)
    {
        var speaking = LibraryMatcher.SpeakingLetters(letters.LetterByHash, model.Letters);
        var uniqueHashes = log.Vocabulary.UniqueHash;
        var traces = new List<(long TraceId, IReadOnlyList<SpannedLetter> Spanned)>(log.TraceIds.Count);
        var eventLetters = new List<int>();
        foreach (var traceId in log.TraceIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sequence = log.SequenceByTrace[traceId];
            var spannedLetters = new int[sequence.Length];
            for (var position = 0; position < sequence.Length; position++)
            {
                var hash = uniqueHashes[sequence[position]];
                // Excluded hashes add nothing to the flat day list, while a hash with no letter
                // adds -1, which LetterDays skips.
                if (!letters.ExcludedHashes.Contains(hash))
                    eventLetters.Add(letters.LetterByHash.GetValueOrDefault(hash, -1));
                // Every position gets a value, -1 when the hash has no speaking letter, so the
                // array stays aligned with the trace sequence.
                spannedLetters[position] = speaking.GetValueOrDefault(hash, -1);
            }

            traces.Add((traceId, SpannedLetters.OfTrace(spannedLetters)));
        }

        return (traces, eventLetters);
    }

    /// <summary>
    /// Операция — число операций модели, минуты её времени и число её срабатываний.
    /// </summary>
    internal static IReadOnlyList<OperationDayRow> OperationDays(
        IReadOnlyList<LibraryMatch> matches, IReadOnlyDictionary<int, OperationTime> timeByOperation)
    {
        return matches
            .Select(match => new OperationDayRow(
                match.OperationId,
                match.Support,
                timeByOperation.TryGetValue(match.OperationId, out var time) ? time.Total : 0.0,
                match.Occurrences,
                match.Occurrences))
            .ToList();
    }

    /// <summary>
    /// Признанное срабатывание модели «процесс» — тот же разбор замкнутой эпизодности, что у
    /// журнала: на след — крупы срабатываний его операций (число операции — целиком содержащихся
    /// в следе крупов определений), по месту в следе; ищут те же константы модели, что при
    /// обучении. У отделения модели — операции только его; старая модель — все операции следа.
    /// </summary>
    internal static IReadOnlyList<EpisodeOccurrenceRow> EpisodeOccurrences(
        IReadOnlyList<TraceOperationRow> operations, IReadOnlyList<ModelProcess> processes,
        double gapSeconds, int maxForeign, int minOperations, CancellationToken cancellationToken)
    {
        var operationsByTrace = new Dictionary<string, int>(StringComparer.Ordinal);
        // Processes are walked in LocalId order and later assignments overwrite earlier ones, so
        // an operation listed in several processes ends up mapped to the highest LocalId.
        foreach (var process in processes.OrderBy(process => process.LocalId))
        {
            // Member operations take precedence; core operations are used only when the member
            // list is empty.
            var assigned = process.MemberOperationIds.Length > 0 ? process.MemberOperationIds : process.CoreOperationIds;
            foreach (var operationId in assigned)
                operationsByTrace[operationId.ToString(CultureInfo.InvariantCulture)] = process.LocalId;
        }

        // With no process operations there is nothing to match, so the scan is skipped.
        if (operationsByTrace.Count == 0) return [];

        // Sorting by trace first keeps each trace's rows adjacent, which the grouping loop below
        // relies on; within a trace, steps run by start time, with ties broken by operation id.
        var ordered = operations
            .OrderBy(operation => operation.TraceId, TextualOrder.Longs)
            .ThenBy(operation => operation.StartEpoch)
            .ThenBy(operation => operation.OperationLocalId, TextualOrder.Ints)
            .ToList();

        var rows = new List<EpisodeOccurrenceRow>();
        for (var start = 0; start < ordered.Count;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var traceId = ordered[start].TraceId;
            var end = start;
            while (end < ordered.Count && ordered[end].TraceId == traceId) end++;

            var steps = ordered.GetRange(start, end - start)
                .Select(operation => new Step(
                    operation.StartEpoch, operation.EndEpoch, operation.OperationLocalId.ToString(CultureInfo.InvariantCulture)))
                .ToList();

            foreach (var instance in ProcessInstances.Find(steps, operationsByTrace, gapSeconds, maxForeign, minOperations))
            {
                rows.Add(new EpisodeOccurrenceRow(
                    instance.Community, traceId, steps[instance.First].Start, steps[instance.Last].End));
            }

            start = end;
        }

        return rows;
    }

    /// <summary>
    /// Буква дня — число её событий дня.
    /// </summary>
    internal static IReadOnlyList<LetterDayRow> LetterDays(IReadOnlyList<int> eventLetters)
    {
        var counts = new Dictionary<int, int>();
        foreach (var letter in eventLetters)
        {
            // -1 marks an event with no model letter; it is not counted.
            if (letter != -1) counts[letter] = counts.GetValueOrDefault(letter) + 1;
        }

        // Ties in count are ordered by letter so the output order is deterministic.
        return counts
            .OrderByDescending(entry => entry.Value)
            .ThenBy(entry => entry.Key)
            .Select(entry => new LetterDayRow(entry.Key, entry.Value))
            .ToList();
    }
}
