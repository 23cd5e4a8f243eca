/*
 * Bundles filters, search scope, sorting and paging for listing identity links, and derives row
 * offsets from the page values.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Services.Identity.Dto;

public sealed record ListLinksQuery(
    IdentityMappingStatus? Status,
    IdentityMatchMethod? Method,
    string? Search,
    ListLinksSearchScope SearchScope,
    int Page,
    int PageSize)
{
    public string? SortBy { get; init; }
    public string? SortDir { get; init; }
    /// <summary>
    /// Pages below 1 count as the first page: Page 0 or 1 skips 0 rows, and Page 3 with PageSize 20
    /// skips 40.
    /// </summary>
    public int Skip => (Math.Max(Page, 1) - 1) * PageSize;
    public int Take => PageSize;
}
