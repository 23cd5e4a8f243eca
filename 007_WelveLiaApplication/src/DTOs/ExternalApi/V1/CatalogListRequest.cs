using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.ExternalApi.V1;

/// <summary>
/// A page of the catalog listing. A null Id lists every catalog; Page is 1-based.
/// </summary>
public sealed class CatalogListRequest
{
    public Guid? Id { get; init; }

    [Range(1, int.MaxValue)]
    public int Page { get; init; } = 1;

    [Range(1, int.MaxValue)]
    public int PageSize { get; init; } = 50;
}
