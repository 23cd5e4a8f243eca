using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Projections.Helpers;

public static class AnalyticEffectivePropertyValueExtensions
{
    /// <summary>
    /// Gets an existing analytic property value for an element from the tracked set,
    /// falling back to a database query if not found.
    /// </summary>
    public static async Task<AnalyticEffectivePropertyValue?> GetByElementAsync(
        this DbSet<AnalyticEffectivePropertyValue> propertyValues,
        Guid mapId,
        Guid branchId,
        Guid elementId,
        CancellationToken ct = default)
    {
        // Local is searched first so an entity added but not yet saved is found. A database query
        // alone would miss it, and a caller could then add a second row for the same element.
        var inMemory = propertyValues.Local
            .FirstOrDefault(projection =>
                projection.MapId == mapId &&
                projection.BranchId == branchId &&
                projection.ElementId == elementId);

        if (inMemory is not null)
            return inMemory;

        // Returns null when nothing matches. Without ordering, which of several matching rows
        // comes back is unspecified. A loaded entity becomes tracked, so later calls find it in
        // Local.
        return await propertyValues
            .FirstOrDefaultAsync(projection =>
                projection.MapId == mapId &&
                projection.BranchId == branchId &&
                projection.ElementId == elementId, ct);
    }

    /// <summary>
    /// Gets or creates an analytic property value for an element, tracking any
    /// newly created entity for persistence.
    /// </summary>
    public static async Task<AnalyticEffectivePropertyValue> GetOrCreateForElementAsync(
        this DbSet<AnalyticEffectivePropertyValue> propertyValues,
        Guid mapId,
        Guid branchId,
        Guid elementId,
        PropertyElementType elementType,
        DateTimeOffset timestamp,
        CancellationToken ct = default)
    {
        // Because unsaved additions are found in Local, repeated calls before SaveChanges return
        // the same instance instead of adding duplicates.
        var existing = await propertyValues.GetByElementAsync(mapId, branchId, elementId, ct);

        if (existing is not null)
            return existing;

        var projection = new AnalyticEffectivePropertyValue
        {
            MapId = mapId,
            BranchId = branchId,
            ElementId = elementId,
            ElementType = elementType,
            LastUpdatedAt = timestamp
        };

        // Add only begins tracking. The row is inserted at SaveChanges, with Properties left at
        // its initializer.
        propertyValues.Add(projection);
        return projection;
    }

    /// <summary>
    /// Marks the Properties list as modified. Required because EF Core's change
    /// tracker cannot reliably detect mutations to items inside a List
    /// when the same list instance is manipulated (via JSONB deserialization).
    /// </summary>
    public static void MarkPropertiesModified(this PSDatabaseContext db, AnalyticEffectivePropertyValue projection)
    {
        var entry = db.Entry(projection);
        // An Added entity is inserted with all its columns, so only already-tracked rows need the
        // explicit flag.
        if (entry.State != EntityState.Added)
        {
            entry.Property(p => p.Properties).IsModified = true;
        }
    }
}
