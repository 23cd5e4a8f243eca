using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Результат чтения фазы «после» из ClickHouse: трейсы и признак того, что
/// выборка достигла серверного лимита и снапшот построен по неполным данным.
/// </summary>
/// <param name="Traces">Трейсы, сшитые по case type процесса.</param>
/// <param name="IsTruncated">
/// Выборка упёрлась в <see cref="OcelWindowTraceReader.WindowEventLimit"/> —
/// это признак, а не прерывание.
/// </param>
public sealed record WindowReadResult(
    IReadOnlyList<EventTrace> Traces,
    bool IsTruncated);
