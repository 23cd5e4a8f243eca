using System.ComponentModel.DataAnnotations;
using WelveLia.DTOs.Request.Org.Structure;

namespace WelveLia.Models.Requests.DataSet;

public class DataSetAddRowsModelRequest
{
    public Guid DataSetId { get; set; }

    /// <summary>
    /// Each dictionary holds one row's values by key.
    /// </summary>
    public List<Dictionary<string, object>> RowsData { get; set; }

}
