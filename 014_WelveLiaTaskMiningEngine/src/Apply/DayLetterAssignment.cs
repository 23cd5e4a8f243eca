namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>
/// Буквенное представление действий дня относительно модели: RDD-буквы моделей действий по хэшам
/// (наперёд поданные записи кэша и рассчитанное сервисом), хэши без достаточно близкой буквы —
/// исключённый шум (назначены постоянному шуму, кэш не пишется), запись нового отображения — к
/// записи в общий кэш (пополняемая версионируемая копия кэша), число рассчитанных сервисом.
/// </summary>
public sealed record DayLetterAssignment(
    IReadOnlyDictionary<string, int> LetterByHash,
    IReadOnlySet<string> ExcludedHashes,
    IReadOnlyDictionary<string, int> NewCacheEntries,
    int EmbeddedCount);
