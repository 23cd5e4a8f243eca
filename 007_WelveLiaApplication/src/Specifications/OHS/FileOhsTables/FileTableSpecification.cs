/*
 * A named table made of row entries, starting with no rows.
 */
namespace WelveLia.Application.Specifications.OHS.FileOhsTables;

public class FileTableSpecification
{
    public string? Name { get; set; }
    public List<ExcelRowDataSpecification> Rows { get; set; } = [];
}
