using System;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Attributes fix the JSON names, so DataSetId travels as tableId. RowsType and DataSetImportMetric
/// stay null when omitted, and CacheSourceConfigName defaults to an empty string.
/// </summary>
public class GetRowsForImportRequest
{
    /// <summary>
    /// Имя GridEditorSourceConfig для получения данных
    /// </summary>
    [JsonPropertyName("cacheSourceConfigName")]
    public string CacheSourceConfigName { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор набора данных
    /// </summary>
    [JsonPropertyName("tableId")]
    public Guid DataSetId { get; set; }

    /// <summary>
    /// Флаг необходимости выполнения зачистки старых данных в наборе данных.
    /// </summary>
    [JsonPropertyName("needRemoveExistRows")]
    public bool NeedRemoveExistRows { get; set; } = false;

    /// <summary>
    /// Фильтр получаемых типов строк
    /// </summary>
    [JsonPropertyName("rowsType")]
    public RowsType? RowsType { get; set; }

    /// <summary>
    /// Метрики импорта для всех наборов данных из файла импорта
    /// </summary>
    [JsonPropertyName("dataSetImportMetric")]
    public DataSetImportMetric? DataSetImportMetric { get; set; }
}
