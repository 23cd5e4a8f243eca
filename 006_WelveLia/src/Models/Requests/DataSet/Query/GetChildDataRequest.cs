/*
 * Requests child data for one key value of a data set.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Query;

public class GetChildDataRequest
{
    [Required(ErrorMessage = "DataSetId обязателен.")]
    public Guid DataSetId { get; set; }

    [Required(ErrorMessage = "Значение связанной колонки обязательно.")]
    public string DataSetIdValue { get; set; }

    /// <summary>
    /// Required has no effect on a non-nullable bool; a missing value just stays false.
    /// </summary>
    [Required(ErrorMessage = "GetChildren обязательно.")]
    public bool GetChildren { get ; set; } = false;

    public string? OrgStructId { get; set; }
}
