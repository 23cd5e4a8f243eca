using WelveLia.SerializationTypes;

namespace WelveLia.DTOs.Core.DownloadWizard;

/// <summary>
/// Набор данных с общим количеством записей в базе данных.
/// </summary>
public class QueryDataPagedDTO
{
    /// <summary>
    /// Набор данных.
    /// </summary>
    public QueryData QueryData { get; set; }

    /// <summary>
    /// Общее количество записей в БД.
    /// </summary>
    public long TotalCount { get; set; }
}
