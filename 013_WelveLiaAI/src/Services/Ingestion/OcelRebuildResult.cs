namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Итог полной перестройки OCEL: число пересобранных заявок, событий, связок событие–объект,
/// объектов и связей.
/// </summary>
public readonly record struct OcelRebuildResult(int JobsRebuilt, int Events, int EventObjects, int Objects, int Relations);
