using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Delete;

/// <summary>
/// Запрос на удаление строк у DataSet
/// </summary>
public class DataSetDeleteCompositePkRowsRequest
{
    [Required]
    public Guid DataSetId { get; set; }
    
    /// <summary>
    /// One dictionary per row, holding that row's key parts as name to string value.
    /// </summary>
    [Required]
    public List<Dictionary<string,string>> RecordIds { get; set; }
}
