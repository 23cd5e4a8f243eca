using WelveLia.SerializationTypes;

namespace WelveLia.Application.Handlers.DataHandlers;

/// <summary>
/// A data handler that can serve as a data source: it names its connection parameters and reads
/// the parameters (sheets, delimiters) of an uploaded file.
/// </summary>
public interface IDataSource
{
    List<ParameterWithLocalization> GetDataSourceParameters();

    Dictionary<string, List<string>> GetFileParameters(string fileName, bool fromTempFolder = true);

    Task<QueryData> GetDataSourceQueryResult(string fileName, string sourceParameter, int? maxRows = null, bool withoutHeaderRow = false, bool useCache = false);

    Task<QueryData> GetDataSourceQueryResultPaged(string fileName, string sourceParameter, bool withoutHeaderRow = false, int? pageSize = null, int? page = null);

    Task<string[]> GetDataSourceFields(string fileName, string sourceParameter, bool withoutHeaderRow = false);

    Task<long> GetTotalRowsCount(string fileName);
}

/// <summary>
/// One connection parameter of a data source with its display name in the current culture.
/// </summary>
public class ParameterWithLocalization
{
    public string Name { get; set; } = string.Empty;
    public string LocalizedName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Required { get; set; }
}
