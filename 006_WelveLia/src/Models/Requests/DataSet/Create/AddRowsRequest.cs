using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Models.Requests.DataSet.Create;

/// <summary>
/// Запрос для добавления строк в DataSet
/// </summary>
public class AddRowsRequest  : IResourceRequest
{
    /// <summary>
    ///  DataSetId
    /// </summary>
    [Required]
    public Guid DataSetId { get; set; }

    /// <summary>
    /// Массив строк в Json Формате
    /// </summary>
    [Required]
    [MinLength(1, ErrorMessage = "Необходимо добавить хотя бы одну строку.")]
    public required List<Dictionary<string, object>> RowsData { get; set; }

    /// <summary>
    /// The resource id is the target data set id as Guid text.
    /// </summary>
    public string GetResourceId()
    {
        return DataSetId.ToString();
    }
}
