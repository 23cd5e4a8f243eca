using System.Linq;
using WelveLia.ViewModels;

namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>Сборка экранной формы реестра: порядок колонок, сдвиг Id каскадных свойств,
/// скрытие пустых колонок.</summary>
internal static class RegistryViewBuilder
{
    /// <summary>
    /// Ставит ключевые колонки впереди в заданном порядке, за ними — остальные системные,
    /// затем пользовательские.
    /// </summary>
    public static void SortProperties(List<BpPropViewModel> models)
    {
        // Order follows FirstKeyIds, not the input. A key Id absent from the models is skipped.
        var first = models
            .Where(m => FirstKeyIds.Contains(m.Id))
            .OrderBy(m => Array.IndexOf(FirstKeyIds, m.Id))
            .ToList();
        var idsFirst = first.Select(m => m.Id).ToHashSet();

        // Where keeps input order, so system and user columns keep their relative order.
        var systems = models
            .Where(m => !idsFirst.Contains(m.Id) && m.IsSystem)
            .ToList();
        var others = models
            .Where(m => !idsFirst.Contains(m.Id) && !m.IsSystem)
            .ToList();

        // Clear only after the ToList calls, because the three lists must be built from the full
        // input.
        models.Clear();
        models.AddRange(first);
        models.AddRange(systems);
        models.AddRange(others);
    }

    private static readonly int[] FirstKeyIds =
    [
        RegistrySystemProperties.ProcessNumberProp.Id,
        RegistrySystemProperties.ProcessNameProp.Id,
        RegistrySystemProperties.NotationElementNameProp.Id,
        RegistrySystemProperties.ProcessLinksProp.Id,
    ];

    /// <summary>
    /// Сдвигает Id каскадных свойств на 1000.
    /// </summary>
    public static void UnifyCascadePropertyIds(IReadOnlyCollection<BpPropViewModel> properties)
    {
        var cascade = properties.Where(p => p.IsCascadeProperty).ToArray();
        // Each call adds 1000 again: Id 12 becomes 1012, then 2012 on a second call.
        foreach (var p in cascade) p.Id += 1000;
    }

    /// <summary>Скрывает пользовательские колонки, для которых ни в одной строке нет значения
    /// (<c>null</c>, пустые строки и <c>"&lt;no-prop&gt;"</c> значением не считаются; ключ <c>version</c> не учитывается).
    /// Системные колонки не скрываются.</summary>
    public static void HideEmptyProperties(BpViewModel model)
    {
        // With no rows nothing is hidden, and Hidden flags stay as they were.
        if (model.Data.Count == 0)
            return;

        var usedNames = new HashSet<string>();

        foreach (var row in model.Data)
            foreach (var (key, value) in row.Properties)
            {
                if (key == "version")
                    continue;

                // Any non-string value counts, including 0 or false.
                var hasValue = value switch
                {
                    null => false,
                    string s => s != "<no-prop>" && !string.IsNullOrEmpty(s),
                    _ => true,
                };
                if (hasValue)
                    usedNames.Add(key);
            }

        foreach (var prop in model.Props)
        {
            if (prop.IsSystem)
                continue;
            prop.Hidden = !usedNames.Contains(prop.Name);
        }
    }
}
