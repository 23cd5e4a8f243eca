/*
 * Pairs a data set id with rows, each row a map from column key to value.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet;

public class DataSetAddRowsModelRequest
{
    public Guid DataSetId { get; set; }

    public List<Dictionary<string, object>> RowsData { get; set; }

}
