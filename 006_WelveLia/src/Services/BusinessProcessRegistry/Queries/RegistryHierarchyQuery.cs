/*
 * Immutable records hold the inputs and results of the registry hierarchy query. They carry map
 * paths, template metadata, links between referenced and parent maps, and element scopes. Their
 * values are fixed at creation through init-only or constructor-set properties.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Services.BusinessProcessRegistry.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Queries;

/// <summary>
/// Контракт запроса иерархии датакарты.
/// </summary>
public sealed record RegistryHierarchyInfo
{
    public Guid MapId { get; init; }
    public LTree Path { get; init; }
}

public sealed record RegistryTemplateInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int TypeId { get; init; }
    public bool IsCascade { get; init; }
    public bool IsInheritance { get; init; }
    public bool IsSystem { get; init; }
    public bool ShowIsAdditionalInfo { get; init; }
}

public sealed record RegistryProcessLinkInfo
{
    public Guid ReferencedMapId { get; init; }
    public Guid ParentMapId { get; init; }
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Identifier may be null, while Title defaults to an empty string.
    /// </summary>
    public string? Identifier { get; init; }
}

public sealed record RegistryElementScope
{
    public RegistryElementScope(int level, string notation, string elementType)
    {
        Level = level;
        // Lower-casing makes scopes differing only in notation case compare equal. A null notation
        // throws here.
        Notation = notation.ToLowerInvariant();
        ElementType = elementType;
    }

    public int Level { get; }
    public string Notation { get; }
    public string ElementType { get; }
}
