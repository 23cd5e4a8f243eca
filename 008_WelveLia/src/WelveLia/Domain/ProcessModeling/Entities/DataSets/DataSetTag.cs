/*
 * Named tag with a required flag, shared by many data sets through DataSets.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

public class DataSetTag
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsRequired { get; set; }

    public List<DataSet> DataSets { get; set; } = new();
}
