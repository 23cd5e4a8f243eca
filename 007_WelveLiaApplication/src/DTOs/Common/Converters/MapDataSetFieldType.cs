/*
 * Converts between data-set field type keywords and BaseType records, matching a record by its
 * Name together with its EditorType. The forward direction searches a collection the caller
 * supplies, while the reverse direction needs none and falls back to "text".
 */
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Application.DTOs.Common.Converters;

public static class MapDataSetFieldType
{
    /// <summary>
    /// Throws NotSupportedException for any keyword outside the seven listed, compared
    /// case-sensitively; a known keyword returns null when no record has the matching pair, and
    /// null entries are skipped.
    /// </summary>
    public static BaseType MapDataSetFieldTypeToBaseType(
        string dataSetFieldType,
        IReadOnlyCollection<BaseType> baseTypes)
    {
        return dataSetFieldType switch
        {
            "text" => baseTypes.FirstOrDefault(x => x?.Name == "Текст" && x.EditorType == "dxTextArea"),
            "integer" => baseTypes.FirstOrDefault(x => x?.Name == "Целое число" && x.EditorType == "dxNumberBox"),
            "decimal" => baseTypes.FirstOrDefault(x => x?.Name == "Десятичное число" && x.EditorType == "dxNumberBox"),
            "boolean" => baseTypes.FirstOrDefault(x => x?.Name == "Истина/ложь" && x.EditorType == "dxCheckBox"),
            "link" => baseTypes.FirstOrDefault(x => x?.Name == "Ссылка" && x.EditorType == "dxTextBox"),
            "icon" => baseTypes.FirstOrDefault(x => x?.Name == "Иконка" && x.EditorType == "dxTextBox"),
            "list" => baseTypes.FirstOrDefault(x => x?.Name == "Список" && x.EditorType == "list"),
            _ => throw new NotSupportedException($"Unsupported SimpleDataType: {dataSetFieldType}")
        };
    }

    /// <summary>
    /// Several record kinds map to "text", so converting back and forth need not return the
    /// starting record; a null record or an unmatched pair also yields "text".
    /// </summary>
    public static string MapBaseTypeToDataSetFieldType(BaseType baseType)
    {
        return baseType?.Name switch
        {
            "Текст" when baseType.EditorType == "dxTextArea" => "text",
            "Изображение" when baseType.EditorType == "Image" => "text",
            "ОШС" when baseType.EditorType == "tree" => "text",
            "Файл" when baseType.EditorType == "Upload" => "text",
            "Целое число" when baseType.EditorType == "dxNumberBox" => "integer",
            "Десятичное число" when baseType.EditorType == "dxNumberBox" => "decimal",
            "Истина/ложь" when baseType.EditorType == "dxCheckBox" => "boolean",
            "Ссылка" when baseType.EditorType == "dxTextBox" => "link",
            "Иконка" when baseType.EditorType == "dxTextBox" => "icon",
            "Список" when baseType.EditorType == "list" => "list",
            _ => "text"
        };
    }
}
