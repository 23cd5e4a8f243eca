using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.EventSourcing;
using WelveLia.Infrastructure.Stores;
using System.Text.Json;

namespace WelveLia.Infrastructure.Repositories.ProcessModeling
{
    /// <summary>
    /// Rebuilds aggregates from a snapshot plus later events, optionally overlaid with hot-layer
    /// events. Version tracking is kept per repository instance, so load and save must use the same
    /// instance.
    /// </summary>
    public class AggregateRepository<T> : IAggregateRepository<T>
        where T : class, IAggregateRoot, new()
    {
        private readonly IBranchMetadataStore _branchMetadataStore;
        private readonly IEventStore _eventStore;
        private readonly Func<T, Guid> _getBranchIdFunc;
        private readonly ISnapshotStore _snapshotStore;
        private readonly IHotLayerStore? _hotLayerStore;

        /// <summary>
        /// "Снимок" версий EventStore при последней загрузке/сохранении агрегата.
        /// Используется для определения expectedVersion при AppendEventsAsync (optimistic concurrency).
        /// Ключ: (AggregateId, BranchId), Значение: версия в EventStore.
        /// </summary>
        private readonly Dictionary<(Guid AggregateId, Guid BranchId), long> _eventStoreVersions = new();

        /// <summary>
        /// Агрегаты, которые загружены с событиями из Hot Layer (с другим baseline).
        /// При сохранении таких агрегатов используем Hot Layer вместо EventStore.
        /// </summary>
        private readonly HashSet<(Guid AggregateId, Guid BranchId)> _withPendingHotLayerEvents = new();

        private readonly ILogger<AggregateRepository<T>> _logger;

        // Частота создания снапшотов
        private const int SnapshotFrequency = 50;

        public AggregateRepository(
            IEventStore eventStore,
            ISnapshotStore snapshotStore,
            IBranchMetadataStore branchMetadataStore,
            Func<T, Guid> getBranchIdFunc,
            ILogger<AggregateRepository<T>> logger,
            IHotLayerStore? hotLayerStore = null)
        {
            _eventStore = eventStore;
            _snapshotStore = snapshotStore;
            _branchMetadataStore = branchMetadataStore;
            _getBranchIdFunc = getBranchIdFunc;
            _logger = logger;
            _hotLayerStore = hotLayerStore;
        }

        public Guid GetBranchId(T aggregate)
        {
            return _getBranchIdFunc(aggregate);
        }

        /// <summary>
        /// Hot-layer events are applied only for a full load, where maxVersion keeps its default. A
        /// bounded load reflects the event store alone.
        /// </summary>
        public async Task<T?> LoadAsync(
            Guid aggregateId,
            Guid branchId,
            long maxVersion = long.MaxValue,
            CancellationToken ct = default)
        {
            // Попытаться загрузить последний снапшот в напрявлении до указанной версии
            var snapshot = await _snapshotStore.GetLatestSnapshotAsync(aggregateId, branchId, maxVersion, ct);

            // Stays 0 when there is no snapshot, because that path loads the whole stream instead.
            long fromVersion = 0L;
            T aggregate;

            if (snapshot != null)
            {
                // Десериализовать агрегат из снапшота
                aggregate = JsonSerializer.Deserialize<T>(snapshot.Data) ?? new T();

                // Установить версию и ветку из снапшота через внутренний интерфейс
                if (aggregate is IAggregateInternalSetter setter)
                {
                    // The snapshot's version replaces any version from the JSON, so the events
                    // that follow continue from it.
                    setter.SetLoadedVersion(snapshot.Version);
                    setter.SetBranchId(branchId);
                }
                else
                {
                    _logger.LogWarning("Aggregate type {AggregateType} does not implement IAggregateInternalSetter", typeof(T).Name);
                }

                // Загружать только события ПОСЛЕ версии снапшота
                fromVersion = snapshot.Version;
            }
            else
            {
                // Снапшота нет, создать пустой агрегат
                aggregate = new T();
                // Установить BranchId для нового агрегата через внутренний интерфейс
                if (aggregate is IAggregateInternalSetter setter)
                {
                    setter.SetBranchId(branchId);
                }
            }

            // Загрузить события (после снапшота или все события)
            // Используем метод с диапазоном версий для загрузки только событий после снапшота
            var events = snapshot != null
                ? await _eventStore.LoadSpecificStreamEventsAsync(aggregateId, branchId, fromVersion, maxVersion, ct)
                : await _eventStore.LoadEventsAsync(aggregateId, branchId, maxVersion, ct);

            // An aggregate without IAggregateApplier fails only when there are events to apply.
            // With an empty stream the loop does nothing.
            foreach (var evt in events)
            {
                if (aggregate is IAggregateApplier applier)
                {
                    applier.ApplyEvent(evt);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Aggregate type {typeof(T).Name} does not implement IAggregateApplier.");
                }
            }

            // После загрузки из EventStore запомнить версию EventStore (включает снапшот + события)
            _eventStoreVersions[(aggregateId, branchId)] = aggregate.Version;
            // The version above is recorded before hot-layer events are applied, so it stays at
            // the event store head. Clearing the flag makes each full load decide hot-layer
            // routing again.
            _withPendingHotLayerEvents.Remove((aggregateId, branchId)); // Сбрасываем при загрузке из EventStore

            // Загружаем события из Hot Layer (если подключён)
            // Метод расширяет поведение, не изменяя существующий
            if (_hotLayerStore != null && maxVersion == long.MaxValue)
            {
                var hotLayerEvents = await _hotLayerStore.LoadEventsAsync(aggregateId, branchId, null, ct);
                if (hotLayerEvents.Count > 0)
                {
                    // With this flag set, SaveAsync appends to the hot layer, because the
                    // in-memory version no longer matches the event store head.
                    _withPendingHotLayerEvents.Add((aggregateId, branchId));
                    _logger.LogDebug(
                        "Applying {Count} events from Hot Layer: AggregateId={AggregateId}, BranchId={BranchId}",
                        hotLayerEvents.Count, aggregateId, branchId);
                    foreach (var evt in hotLayerEvents)
                    {
                        if (aggregate is IAggregateApplier applier)
                        {
                            applier.ApplyEvent(evt.Event);
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                $"Aggregate type {typeof(T).Name} does not implement IAggregateApplier.");
                        }
                    }
                }
            }

            // With no snapshot and no events, the version stays 0 and null is returned. A
            // version-0 aggregate with pending hot-layer events is still returned.
            return aggregate.Version <= 0L ? null : aggregate;
        }

        public async Task SaveAsync(T aggregate, Guid operationId, CancellationToken ct = default)
        {
            // Получить неcохраённые события
            var uncommittedEvents = aggregate.GetUncommittedEvents();
            // Saving with no uncommitted events does nothing and takes no snapshot.
            if (!uncommittedEvents.Any())
                return; // Сохранять нечего

            // Получить BranchId через метод из текущего класса
            var branchId = _getBranchIdFunc(aggregate);
            var aggregateId = aggregate.Id;

            // Если агрегат был загружен с событиями из Hot Layer (другой baseline),
            // то используем Hot Layer для сохранения, чтобы не терять pending-события
            if (_hotLayerStore != null && _withPendingHotLayerEvents.Contains((aggregateId, branchId)))
            {
                // This path does no expectedVersion check and never takes a snapshot.
                var appendResult = await _hotLayerStore.AppendBatchAsync(aggregateId, branchId, uncommittedEvents, ct);
                if (!appendResult.Success)
                {
                    throw new InvalidOperationException(
                        $"Не удалось дописать события в Hot Layer после неперенесённых событий: AggregateId={aggregateId}, BranchId={branchId}, Error={appendResult.Error}");
                }

                aggregate.MarkEventsAsCommitted();
                return;
            }

            // Получить expectedVersion из "снимка" версий EventStore (Optimistic Concurrency)
            // Если данные не были загружены через LoadAsync, используем 0 (для нового потока)
            var aggregateKey = (AggregateId: aggregateId, BranchId: branchId);
            // The default is 0 when this instance never loaded the aggregate, so the append
            // expects a new stream.
            var expectedVersion = _eventStoreVersions.GetValueOrDefault(aggregateKey, 0);

            // Сохранить события в БД с проверкой конкурентного доступа
            await _eventStore.AppendEventsAsync(aggregateId, branchId, uncommittedEvents, operationId, expectedVersion, ct);

            // Пометить события как сохранённые
            aggregate.MarkEventsAsCommitted();
            _eventStoreVersions[aggregateKey] = aggregate.Version;

            // Создать снапшот каждые 50 событий
            if (aggregate.Version % SnapshotFrequency == 0)
            {
                // A snapshot is taken only when the committed version lands exactly on a multiple
                // of 50, e.g. 100. A batch that goes from 48 to 52 takes none.
                var snapshot = new Snapshot {
                    AggregateId = aggregateId,
                    BranchId = branchId,
                    Version = aggregate.Version,
                    AggregateType = typeof(T).Name,
                    Data = JsonSerializer.Serialize(aggregate),
                    CreatedAt = DateTimeOffset.UtcNow
                };
                // The snapshot is JSON of the whole aggregate, so it must deserialize back into T
                // for LoadAsync.
                await _snapshotStore.SaveSnapshotAsync(snapshot, ct);
            }
        }

        /// <summary>
        /// Сохранить агрегат в Hot Layer (fallback на EventStore при ошибке).
        /// Позволяет работать пользователям без лишней задержки.
        /// </summary>
        public async Task<HotLayerSaveResult> SaveToHotLayerAsync(T aggregate, Guid operationId, CancellationToken ct = default)
        {
            // Получить неcохраённые события
            var uncommittedEvents = aggregate.GetUncommittedEvents();
            // "0-0" is also the position reported when the hot layer returns none.
            if (!uncommittedEvents.Any())
                return HotLayerSaveResult.Ok("0-0", 0); // Сохранять нечего

            // Without a hot layer, the events go to the event store and the result is
            // NotConfigured, not Ok.
            if (_hotLayerStore == null)
            {
                // Hot Layer не подключён, сохраняем через EventStore
                _logger.LogDebug("Hot Layer not configured, falling back to EventStore: AggregateId={AggregateId}", aggregate.Id);
                await SaveAsync(aggregate, operationId, ct);
                return HotLayerSaveResult.NotConfigured();
            }

            // Получить BranchId через метод из текущего класса
            var branchId = _getBranchIdFunc(aggregate);
            var aggregateId = aggregate.Id;

            // Попытаться сохранить в Hot Layer
            try
            {
                // Events are marked committed only on success, so a fallback still has them to
                // write.
                var result = await _hotLayerStore.AppendBatchAsync(aggregateId, branchId, uncommittedEvents, ct);
                
                if (result.Success)
                {
                    _logger.LogDebug(
                        "Saved {Count} events to Hot Layer: AggregateId={AggregateId}, BranchId={BranchId}, Position={Position}",
                        result.EventCount, aggregateId, branchId, result.LastPosition);
                    
                    // Пометить события как сохранённые
                    aggregate.MarkEventsAsCommitted();
                    
                    return HotLayerSaveResult.Ok(result.LastPosition ?? "0-0", result.EventCount);
                }
                else
                {
                    _logger.LogWarning(
                        "Failed to save to Hot Layer, falling back to EventStore: AggregateId={AggregateId}, Error={Error}",
                        aggregateId, result.Error);
                    
                    // Fallback на EventStore
                    await SaveAsync(aggregate, operationId, ct);
                    // By this point the events are already in the event store, so Fail here means
                    // only that the hot layer was bypassed.
                    return HotLayerSaveResult.Fail(result.Error ?? "Unknown error");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception saving to Hot Layer, falling back to EventStore: AggregateId={AggregateId}", aggregateId);
                
                // Fallback на EventStore
                await SaveAsync(aggregate, operationId, ct);
                // This catch also covers exceptions from the append itself. The result still
                // reports Fail, with the exception message.
                return HotLayerSaveResult.Fail(ex.Message);
            }
        }
    }
}
