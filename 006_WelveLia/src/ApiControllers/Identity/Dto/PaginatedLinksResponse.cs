using System.Collections.Generic;

namespace WelveLia.ApiControllers.Identity.Dto;

/// <summary>
/// 连接审计分页响应。
/// </summary>
public sealed record PaginatedLinksResponse(
    IReadOnlyList<LinkListItemResponse> Items,
    int TotalCount,
    int Page,
    int PageSize);
