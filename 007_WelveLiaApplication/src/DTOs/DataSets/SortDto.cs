/*
 * Names a field and a sort direction, both held as plain strings.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class SortDto
{
    public string FieldName { get; set; }
    public string Direction { get; set; }
}
