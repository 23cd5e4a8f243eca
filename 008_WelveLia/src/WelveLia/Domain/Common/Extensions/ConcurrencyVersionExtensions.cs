using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.Common.Extensions;

public static class ConcurrencyVersionExtensions
{
    /// <summary>
    /// Stamps a fresh <see cref="IConcurrencyVersion.ConcurrencyVersion"/> on every added or modified
    /// entity before a save. The value read with the entity stays the original, so an update made
    /// from a stale copy matches no row and the save fails with a concurrency exception.
    /// </summary>
    public static void ApplyConcurrencyVersions(this ChangeTracker changeTracker)
    {
        foreach (var entry in changeTracker.Entries<IConcurrencyVersion>())
        {
            if (entry.State == EntityState.Added)
                entry.Entity.ConcurrencyVersion = 1;
            else if (entry.State == EntityState.Modified)
                entry.Entity.ConcurrencyVersion = entry.Property(e => e.ConcurrencyVersion).OriginalValue + 1;
        }
    }
}
