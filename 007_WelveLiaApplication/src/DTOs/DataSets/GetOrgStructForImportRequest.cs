using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Attributes fix the JSON names regardless of the serializer naming policy. The three dictionaries
/// start empty, so an absent key gives an empty map, but an explicit JSON null replaces it with
/// null.
/// </summary>
public class GetOrgStructForImportRequest
{
    /// <summary>
    /// Флаг необходимости выполнения зачистки старых данных в наборе данных.
    /// </summary>
    [JsonPropertyName("needRemoveExistRows")]
    public bool NeedRemoveExistRows { get; set; } = false;

    /// <summary>
    /// Флаг необходимости обработки всех строк из файла.
    /// Если значение false, то обрабатываются все строки кроме первой.
    /// </summary>
    [JsonPropertyName("firstRowIsNotHeader")]
    public bool FirstRowIsNotHeader { get; set; } = false;

    /// <summary>
    /// Фильтр получаемых типов строк
    /// </summary>
    [JsonPropertyName("rowsType")]
    public RowsType? RowsType { get; set; }

    /// <summary>
    /// Контейнер для хранения индексов полей из файла, которые связаны с полями из набора данных для определенного набора данных
    /// </summary>
    [JsonPropertyName("matchDataSetField")]
    public Dictionary<Guid, MatchDataSetField[]> MatchDataSetField { get; set; } = [];

    /// <summary>
    /// Метрики импорта для всех наборов данных из файла импорта
    /// </summary>
    [JsonPropertyName("dataSetImportMetric")]
    public Dictionary<Guid, DataSetImportMetric> DataSetImportMetric { get; set; } = [];

    /// <summary>
    /// CategoryId: SheetName
    /// </summary>
    [JsonPropertyName("sheetNames")]
    public Dictionary<Guid, string> SheetNames { get; set; } = [];
}
