using WelveLia.Shared.Enums;

namespace WelveLia.Export.TipTapToDocx;

/// <summary>
/// Минимальный, очищенный от persistence-зависимостей снимок узла для экспорта в DOCX/PDF.
/// Содержит только то, что нужно рендерерам: тип, видимый label, current-свойства и структура.
/// </summary>
/// <param name="Id">Идентификатор узла (для связи с .aproj и поиска изображения карты).</param>
/// <param name="Type">Тип элемента — строка из ElementClassifierTypeName. Не Enum, чтобы не ограничивать расширяемость.</param>
/// <param name="Label">Видимый label (наименование узла). Берётся из свойства datasource или workspace.</param>
/// <param name="Properties">Текущие значения свойств — ключ это id свойства, значение — строковое представление.</param>
/// <param name="PropertyItems">Структурные свойства с массивами значений (если используются редкие типы свойств). Опционально.</param>
/// <param name="X">Координата на холсте (для рендера карты процесса).</param>
/// <param name="Y">Координата на холсте (для рендера карты процесса).</param>
/// <param name="ParentId">Id родительского узла — нужен для рекурсивного рендера содержимого контейнеров на карте.</param>
/// <param name="Height">Высота узла на холсте.</param>
public sealed record NodeForExport(
    Guid Id,
    string Type,
    string Label,
    IReadOnlyDictionary<string, string> Properties,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? PropertyItems = null,
    double X = 0,
    double Y = 0,
    Guid? ParentId = null,
    double Height = 0);

/// <summary>
/// Минимальный снимок связи для экспорта.
/// </summary>
public sealed record ConnectorForExport(
    Guid Id,
    string Type,
    string Label,
    Guid SourceId,
    Guid TargetId,
    ConnectionType? ConnectionType);
