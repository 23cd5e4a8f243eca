namespace WelveLia.Application.DTOs.ExternalApi.V1;

/// <summary>
/// One page of catalogs and the count of all catalogs the caller may read.
/// </summary>
public sealed class CatalogListResponse
{
    public static CatalogListResponse Empty => new() { Items = [], TotalCount = 0 };

    public required CatalogDto[] Items { get; init; }
    public required int TotalCount { get; init; }
}

public sealed class CatalogDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }
    public bool IsHierarchical { get; init; }
    public required CatalogFieldDto[] Fields { get; init; }
}

public sealed class CatalogFieldDto
{
    public required string Name { get; init; }
    public string? DisplayName { get; init; }
    public required string Type { get; init; }
    public bool IsRequired { get; init; }
    public bool IsUnique { get; init; }
    public bool IsPrimaryKey { get; init; }
    public bool IsMainField { get; init; }

    /// <summary>Allowed values of a "list" field; null for other types.</summary>
    public IReadOnlyList<string>? ListValues { get; init; }
}
