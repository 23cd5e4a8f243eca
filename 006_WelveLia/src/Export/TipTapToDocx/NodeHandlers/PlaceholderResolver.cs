/*
 * Resolves a placeholder's field name in a fixed order of priority. A missing field gives an empty
 * string, names starting with "map." go to the map property table, and the element-label field
 * gives the current element's label. Restricted keys give empty, and anything else comes from the
 * current node's properties.
 */
namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// 占位符解析器：从地图属性、当前要素名称或节点 props 中解析占位符值
/// </summary>
public static class PlaceholderResolver
{
    /// <summary>
    /// 解析 placeholder 节点的字段值
    /// 从 CurrentNodeProperties（节点自身属性）中查找，找不到时返回空字符串
    /// </summary>
    public static string Resolve(TipTapNode node, ConversionContext context)
    {
        var fieldName = ReadStringAttr(node.Attrs, "field");
        if (string.IsNullOrEmpty(fieldName))
        {
            return string.Empty;
        }

        // 地图属性直接从地图属性表读取，不经过 CurrentNodeProperties
        if (fieldName.StartsWith("map.", StringComparison.Ordinal))
        {
            // The lookup uses the full field name, including the "map." prefix.
            return context.MapProperties.TryGetValue(fieldName, out var mapValue)
                ? mapValue
                : string.Empty;
        }

        // 元素名称属于当前要素，不允许节点属性覆盖。
        if (RegulationPlaceholderFields.IsElementLabel(fieldName))
        {
            return context.CurrentElementLabel ?? string.Empty;
        }

        // 受限字段直接返回空值。
        if (context.RestrictedFieldKeys.Contains(fieldName))
        {
            // This check runs after the map and label checks, so it never blanks those two kinds
            // of field.
            return string.Empty;
        }

        // 查找节点自身属性
        if (context.CurrentNodeProperties?.TryGetValue(fieldName, out var value) == true
            && !string.IsNullOrWhiteSpace(value))
        {
            // A value that is only whitespace counts as missing and also gives empty.
            return value;
        }

        return string.Empty;
    }

    private static string ReadStringAttr(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? attrs,
        string name)
    {
        if (attrs is null)
        {
            return string.Empty;
        }

        if (!attrs.TryGetValue(name, out var element))
        {
            return string.Empty;
        }

        // Numbers, booleans, null and other non-string kinds give an empty string.
        return element.ValueKind == System.Text.Json.JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;
    }
}
