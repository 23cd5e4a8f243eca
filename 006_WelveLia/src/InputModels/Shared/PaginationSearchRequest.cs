namespace WelveLia.InputModels.Shared;

public class PaginationSearchRequest
{
    /// <summary>
    ///     Gets or sets string to search by.
    /// </summary>
    public string SearchKey { get; set; }

    /// <summary>
    ///     Gets or sets page to show.
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    ///     Gets or sets how much items should contain.
    /// </summary>
    public int PageSize { get; set; } = 50;
}
