/*
 * Compares the previous and the saved mappings of property templates to data-set columns for an
 * object source, then turns the result into an audit message and snapshot objects. DiffMappings
 * produces the MappingChange records that BuildMessage and ToChangesValue consume, while ToValue
 * snapshots the whole saved configuration. Display names come from caller-supplied dictionaries:
 * an unknown template falls back to its numeric id, an unknown column to its Guid text, and a
 * missing column to the NoColumn text. Nothing is kept between calls.
 */
using WelveLia.Application.DTOs.DataSets.ObjectSource;

namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Чистая логика аудита конфигурации источника объектов: сравнение прежнего и сохраняемого состояния,
/// построение человекочитаемого сообщения и слепка настройки для аудит-события.
/// </summary>
public static class ObjectSourceAudit
{
    /// <summary>
    /// Свойство шаблона элемента — имя для отображения и признак поддерживаемого типа.
    /// </summary>
    public sealed record PropertyInfo(string Name, bool IsSupported);

    /// <summary>
    /// Изменение одного сопоставления: прежнее и сохраняемое состояние. Отсутствующее прежнее
    /// трактуется как состояние по умолчанию, отсутствующее сохраняемое — как удалённое сопоставление.
    /// </summary>
    public sealed record MappingChange(
        int PropertyTemplateId,
        SaveObjectSourcePropertyDto Previous,
        SaveObjectSourcePropertyDto? Current);

    /// <summary>
    /// Shown wherever a mapping's DataSetFieldId is null.
    /// </summary>
    private const string NoColumn = "не выбран";

    /// <summary>
    /// Сопоставления, фактически изменившиеся между прежней и сохраняемой конфигурацией.
    /// </summary>
    public static List<MappingChange> DiffMappings(
        IReadOnlyCollection<SaveObjectSourcePropertyDto> previousMappings,
        IReadOnlyCollection<SaveObjectSourcePropertyDto> currentMappings,
        IReadOnlyDictionary<int, PropertyInfo> properties)
    {
        // ToDictionary throws if one collection holds two mappings with the same
        // PropertyTemplateId, so template ids must be unique on each side.
        var previousByTemplateId = previousMappings.ToDictionary(mapping => mapping.PropertyTemplateId);
        var currentByTemplateId = currentMappings.ToDictionary(mapping => mapping.PropertyTemplateId);

        // Every template id from either side is checked once, in ascending order; for example,
        // previous ids {3, 1} and current ids {1, 5} are visited as 1, 3, 5.
        return previousByTemplateId.Keys
            .Union(currentByTemplateId.Keys)
            .Order()
            .Select(templateId =>
            {
                // A template with no previous mapping is compared against its default state, so a
                // newly saved mapping that equals the default is not reported.
                var previous = previousByTemplateId.GetValueOrDefault(templateId)
                               ?? DefaultMapping(templateId, properties);
                // Null here means the template had a previous mapping but none is being saved,
                // which IsChanged and the describers treat as a removal.
                var current = currentByTemplateId.GetValueOrDefault(templateId);
                return new MappingChange(templateId, previous, current);
            })
            .Where(IsChanged)
            .ToList();
    }

    /// <summary>
    /// Человекочитаемое сообщение аудит-события.
    /// </summary>
    public static string BuildMessage(
        string dataSetName,
        bool isEnabled,
        bool isCreated,
        bool isSystemManaged,
        int previousPairCount,
        int currentPairCount,
        bool arePairsChanged,
        IReadOnlyCollection<MappingChange> mappingChanges,
        IReadOnlyDictionary<int, PropertyInfo> properties,
        IReadOnlyDictionary<Guid, string> columnNames)
    {
        // Turning the source off returns early, so pair and mapping changes are not described in
        // that message.
        if (!isEnabled)
        {
            return $"Справочник \"{dataSetName}\" больше не используется как источник объектов";
        }

        var verb = isCreated ? "настроен" : "изменён";
        var parts = new List<string>();

        // Системно-управляемый набор пар в сообщении не описывается.
        if (arePairsChanged && !isSystemManaged)
        {
            // The pair note appears only when the caller reports the pairs as changed; the counts
            // themselves are not compared here.
            parts.Add($"пар было {previousPairCount}, стало {currentPairCount}");
        }

        // Mapping descriptions follow the pair note in the order given; for DiffMappings output
        // that is ascending template id.
        parts.AddRange(mappingChanges.Select(change => DescribeChange(change, properties, columnNames)));

        // With nothing to list, the message names only the data set and the verb.
        return parts.Count == 0
            ? $"Источник объектов справочника \"{dataSetName}\" {verb}"
            : $"Источник объектов справочника \"{dataSetName}\" {verb}: {string.Join("; ", parts)}";
    }

    /// <summary>
    /// Слепок настройки для столбца изменения: набор пар и сопоставления со столбцами справочника.
    /// </summary>
    public static object ToValue(
        IReadOnlyCollection<SaveObjectSourcePairDto> pairs,
        IReadOnlyCollection<SaveObjectSourcePropertyDto> mappings,
        IReadOnlyDictionary<int, PropertyInfo> properties,
        IReadOnlyDictionary<Guid, string> columnNames) =>
        new
        {
            NotationElements = pairs.Select(pair => new { pair.NotationId, pair.NotationElementId }).ToArray(),
            PropertyMappings = mappings
                .OrderBy(mapping => mapping.PropertyTemplateId)
                .Select(mapping => new
                {
                    mapping.PropertyTemplateId,
                    PropertyName = GetPropertyName(mapping.PropertyTemplateId, properties),
                    mapping.IsEnabled,
                    mapping.DataSetFieldId,
                    ColumnName = GetColumnName(mapping.DataSetFieldId, columnNames)
                })
                .ToArray()
        };

    /// <summary>
    /// Слепок изменённых сопоставлений: имя свойства, прежний и сохраняемый вид — включено,
    /// столбец. У удалённого сопоставления сохраняемая сторона равна <c>null</c>.
    /// </summary>
    public static object ToChangesValue(
        IReadOnlyCollection<MappingChange> mappingChanges,
        IReadOnlyDictionary<int, PropertyInfo> properties,
        IReadOnlyDictionary<Guid, string> columnNames) =>
        mappingChanges.Select(change => new
        {
            change.PropertyTemplateId,
            PropertyName = GetPropertyName(change.PropertyTemplateId, properties),
            WasEnabled = change.Previous.IsEnabled,
            IsEnabled = change.Current?.IsEnabled,
            PreviousColumnName = GetColumnName(change.Previous.DataSetFieldId, columnNames),
            CurrentColumnName = change.Current is null
                ? null
                : GetColumnName(change.Current.DataSetFieldId, columnNames),
            IsRemoved = change.Current is null
        }).ToArray();

    /// <summary>
    /// Состояние по умолчанию для свойства без явного сопоставления.
    /// </summary>
    private static SaveObjectSourcePropertyDto DefaultMapping(
        int templateId,
        IReadOnlyDictionary<int, PropertyInfo> properties)
    {
        // An unknown template counts as supported, so its default is enabled; a known unsupported
        // one defaults to disabled. Either way the default has no column.
        var isSupported = properties.GetValueOrDefault(templateId)?.IsSupported ?? true;
        return new SaveObjectSourcePropertyDto(templateId, isSupported, null);
    }

    /// <summary>
    /// A removal always counts and an enabled flag flip always counts, but a column difference
    /// counts only when the mapping is enabled now. For example, disabled with column A followed by
    /// disabled with column B is not a change.
    /// </summary>
    private static bool IsChanged(MappingChange change)
    {
        if (change.Current is null)
        {
            return true;
        }

        if (change.Previous.IsEnabled != change.Current.IsEnabled)
        {
            return true;
        }

        return change.Current.IsEnabled && change.Previous.DataSetFieldId != change.Current.DataSetFieldId;
    }

    private static string DescribeChange(
        MappingChange change,
        IReadOnlyDictionary<int, PropertyInfo> properties,
        IReadOnlyDictionary<Guid, string> columnNames)
    {
        var property = $"свойство \"{GetPropertyName(change.PropertyTemplateId, properties)}\"";
        // Evaluated before the removal check; when Current is null it yields the NoColumn text,
        // and the removal branch does not use it.
        var currentColumn = $"\"{GetColumnName(change.Current?.DataSetFieldId, columnNames)}\"";

        if (change.Current is null)
        {
            return $"{property}: сопоставление удалено";
        }

        // A switch to disabled is described without any column, even if the column also changed.
        if (!change.Current.IsEnabled)
        {
            return $"{property}: выключено";
        }

        // For a newly enabled mapping, only the new column is shown, whatever column the previous
        // state held.
        if (!change.Previous.IsEnabled)
        {
            return $"{property}: включено, столбец {currentColumn}";
        }

        // Both sides are enabled here. If there was no previous column, only the new one is named;
        // otherwise the text reads old → new.
        return change.Previous.DataSetFieldId is null
            ? $"{property}: столбец {currentColumn}"
            : $"{property}: столбец \"{GetColumnName(change.Previous.DataSetFieldId, columnNames)}\" → {currentColumn}";
    }

    /// <summary>
    /// An unknown template id is shown as its number, e.g. 42 becomes "42".
    /// </summary>
    private static string GetPropertyName(int templateId, IReadOnlyDictionary<int, PropertyInfo> properties) =>
        properties.GetValueOrDefault(templateId)?.Name ?? templateId.ToString();

    private static string GetColumnName(Guid? fieldId, IReadOnlyDictionary<Guid, string> columnNames)
    {
        // The pattern unwraps the nullable Guid, so null maps to NoColumn before any lookup.
        if (fieldId is not { } id)
        {
            return NoColumn;
        }

        // A Guid missing from columnNames is shown in its standard string form.
        return columnNames.GetValueOrDefault(id) ?? id.ToString();
    }
}
