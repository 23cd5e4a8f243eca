/*
 * One column's new value and optional previous value; IsPrimaryKey is excluded from JSON and
 * drives row comparison.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetValueChange
{
    public string ColumnName { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string? OldValue { get; set; }

    [JsonIgnore]
    public bool IsPrimaryKey { get; set; } = false;
}
