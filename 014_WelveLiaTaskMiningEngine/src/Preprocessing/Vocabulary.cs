using WelveLia.TaskMining.Engine.Events;

namespace WelveLia.TaskMining.Engine.Preprocessing;

/// <summary>
/// Словарь событий: хеш текста каждого события и сам текст.
/// </summary>
public sealed record Vocabulary(StringColumn UniqueHash, StringColumn EventText);
