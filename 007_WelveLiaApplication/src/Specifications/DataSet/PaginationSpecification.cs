/*
 * Holds paging settings, defaulting to the first page of ten items.
 */
namespace WelveLia.Application.Specifications.DataSet;

public class PaginationSpecification
{
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;

    public bool IsValid()
    {
        // Zero or a negative value in either setting makes the request invalid.
        return PageNumber > 0 && PageSize > 0;
    }
}
