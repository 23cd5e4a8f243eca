/*
 * Pairs one page of items with the overall total count and the paging values used.
 */
namespace WelveLia.AI.Services.Identity.Dto;

public sealed record PaginatedResult<T>(IReadOnlyList<T> Items, int TotalCount, int Page, int PageSize);
