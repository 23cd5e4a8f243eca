/*
 * One row as a map from column key to a nullable value, starting empty.
 */
namespace WelveLia.Application.Specifications.OHS.FileOhsTables;

public class ExcelRowDataSpecification
{
    public Dictionary<string, object?> Columns { get; set; } = [];
}
