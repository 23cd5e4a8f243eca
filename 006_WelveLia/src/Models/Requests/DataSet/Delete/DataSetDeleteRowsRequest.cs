using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Delete;

/// <summary>
/// Запрос на удаление строк у DataSet
/// </summary>
public class DataSetDeleteRowsRequest
{
    [Required]
    public Guid DataSetId { get; set; }
    
    /// <summary>
    /// Single-key form with one id string per row to delete.
    /// </summary>
    [Required]
    public List<string> RecordIds { get; set; }
}
