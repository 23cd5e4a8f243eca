using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.SerializationTypes;

/// <summary>
/// Rows read from a data source: the columns and the rows by number.
/// </summary>
public class QueryData : ICloneable
{
    public List<QueryFieldData> FieldData { get; set; } = new();

    public Dictionary<long, string[]> QueryResult { get; set; } = new();

    /// <summary>Copies the column list and the row dictionary, so either can be replaced or cut on the copy.</summary>
    public object Clone() => new QueryData
    {
        FieldData = FieldData.Select(f => new QueryFieldData { ColumnName = f.ColumnName, ColumnAlias = f.ColumnAlias, FieldType = f.FieldType, DataType = f.DataType }).ToList(),
        QueryResult = new Dictionary<long, string[]>(QueryResult)
    };

    /// <summary>True when some row has a blank value in column <paramref name="index"/>.</summary>
    public bool CheckNotEmptyFieldData(int index) =>
        QueryResult.Values.Any(r => string.IsNullOrWhiteSpace(index < r.Length ? r[index] : null));

    /// <summary>True when a value repeats in column <paramref name="index"/>.</summary>
    public bool CheckNotUniqueValuesFieldData(int index)
    {
        var values = QueryResult.Values.Select(r => index < r.Length ? r[index] : null).ToList();
        return values.Distinct().Count() != values.Count;
    }
}

public class QueryFieldData
{
    public string ColumnName { get; set; }
    public string ColumnAlias { get; set; }
    public DataSetFieldType FieldType { get; set; }
    public DataSetFieldDataType DataType { get; set; }
}
