namespace WelveLia.ViewModels.Paginator;

/// <summary>
/// The Paginator class that allows the user to provide filters that are encoded in JSON,
/// as well as typical statements like skip, order by, and search by.
/// </summary>
public class BasePaginator
{
    /// <summary>
    /// Total quantity of objects that can be returned by API
    /// </summary>
    public long TotalCount { get; set; }

    /// <summary>
    /// For skip and take statements we provide the paginator number and count on page.
    /// </summary>
    public Pager Pager { get; set; } = new Pager();

    /// <summary>
    /// Filter text
    /// </summary>
    public string? SearchText { get; set; }

    /// <summary>
    /// Field for order by method
    /// </summary>
    public string? SortColumn { get; set; }

    /// <summary>
    /// Values: asc/desc
    /// </summary>
    public string? SortDirection { get; set; }

    /// <summary>
    /// Key-Value collection of filter key and value arrays to be applied. <br />
    /// Key: The filter field upon which filtering is to be done. <br />
    /// Value: The filtering values that apply to the field specified by the key.
    /// </summary>
    public Dictionary<string, string[]>? Filters { get; set; } = new Dictionary<string, string[]>();
}
