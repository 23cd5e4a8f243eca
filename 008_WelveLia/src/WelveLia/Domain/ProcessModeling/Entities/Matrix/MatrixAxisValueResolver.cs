using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public static class MatrixAxisValueResolver
{
    /// <summary>
    /// Разрешает значение оси для узла (без дополнительной информации).
    /// Возвращает основное значение свойства или системное значение.
    /// </summary>
    public static string? Resolve(
        NodeState node,
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty)
    {
        // Drops AdditionalValue, and additional org-structure rows are never joined on this path.
        return ResolveCore(node, propertyTemplateId, systemProperty, includeOrgStructAdditionalInfo: false).Value;
    }

    /// <summary>
    /// Разрешает значение оси для узла с дополнительной информацией (для матричного пресета).
    /// </summary>
    /// <param name="includeOrgStructAdditionalInfo">
    /// Включать ли дополнительные строки оргструктуры в AdditionalValue.
    /// <c>false</c> — BPMN-элемент может иметь только основную строку (для привязки к элементу).
    /// <c>true</c> — текущий пользователь может иметь неограниченное количество строк (для матрицы).
    /// </param>
    public static MatrixAxisResolvedValue ResolveWithAdditional(
        NodeState node,
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty,
        bool includeOrgStructAdditionalInfo)
    {
        return ResolveCore(node, propertyTemplateId, systemProperty, includeOrgStructAdditionalInfo);
    }

    /// <summary>
    /// Единое ядро разрешения. Основное значение = <see cref="MatrixAxisResolvedValue.Value"/>
    /// (используется для визуализации), дополнительное = <see cref="MatrixAxisResolvedValue.AdditionalValue"/>
    /// (участвует в group key, но не выводится в UI).
    /// </summary>
    private static MatrixAxisResolvedValue ResolveCore(
        NodeState node,
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty,
        bool includeOrgStructAdditionalInfo)
    {
        // ElementName overrides any template id. An empty label resolves to null, never to an
        // empty string.
        if (systemProperty == SystemPropertyKind.ElementName)
            return new MatrixAxisResolvedValue(string.IsNullOrEmpty(node.Label) ? null : node.Label, null);

        if (propertyTemplateId is null)
            return new MatrixAxisResolvedValue(null, null);

        // Only the first property state with a matching template id is used. A null Properties
        // list yields no value.
        var propState = node.Properties?
            .FirstOrDefault(p => p.PropertyTemplateId == propertyTemplateId);

        if (propState is not null)
            return ResolveStateValue(propState, includeOrgStructAdditionalInfo);

        return new MatrixAxisResolvedValue(null, null);
    }

    /// <summary>
    /// Извлекает основное и дополнительное значения из состояния свойства.
    /// </summary>
    private static MatrixAxisResolvedValue ResolveStateValue(
        Domain.ProcessModeling.Aggregates.NodePropertyState state,
        bool includeOrgStructAdditionalInfo)
    {
        // a. Каталог — первая строка (основная) и её дополнительное поле
        var catalogRow = state.CatalogRowValues?.FirstOrDefault(row => row is not null);
        // A catalog row with an empty main field does not end the search. Resolution falls through
        // to org structure, then files, then the plain value.
        if (catalogRow is not null)
        {
            var mainStr = catalogRow.MainFieldValue.Value?.ToString();
            if (!string.IsNullOrEmpty(mainStr))
            {
                var additionalStr = catalogRow.AdditionFieldValue?.Value?.ToString();
                var additional = !string.IsNullOrEmpty(additionalStr) ? additionalStr : null;
                return new MatrixAxisResolvedValue(mainStr, additional);
            }
        }

        // b. OrgStructValues — первая строка (основная) и все дополнительные
        var orgStructRow = state.OrgStructValues?.FirstOrDefault();
        // Only the first org-structure row is considered. If its MainValue is empty, later rows
        // are not tried.
        if (orgStructRow is not null && !string.IsNullOrEmpty(orgStructRow.MainValue))
        {
            string? additional = null;
            if (includeOrgStructAdditionalInfo)
            {
                // Additional rows are joined with '/': ["A", "B"] gives "A/B", and an empty list
                // gives null.
                var joined = string.Join("/", orgStructRow.AdditionalValue);
                additional = !string.IsNullOrEmpty(joined) ? joined : null;
            }

            return new MatrixAxisResolvedValue(orgStructRow.MainValue, additional);
        }

        // c. FileEntities — имя первого файла как основное значение
        var firstFileName = state.FileEntities?
            .Select(file => !string.IsNullOrEmpty(file.Alias)
                ? file.Alias
                : file.Name)
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));

        // Each file's Alias is preferred over its Name. A file with both empty is skipped in
        // favour of the next one.
        if (firstFileName is not null)
            return new MatrixAxisResolvedValue(firstFileName, null);

        // d. Простое значение
        if (!string.IsNullOrEmpty(state.Value))
            return new MatrixAxisResolvedValue(state.Value, null);

        return new MatrixAxisResolvedValue(null, null);
    }
}
