using Microsoft.EntityFrameworkCore.ChangeTracking;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.Common.Extensions;

public static class ConcurrencyVersionExtensions
{
    /// <summary>Bumps the version of every modified <see cref="IConcurrencyVersion"/> entry; the original value stays the WHERE token.</summary>
    public static void ApplyConcurrencyVersions(this ChangeTracker changeTracker)
    {
        foreach (var entry in changeTracker.Entries<IConcurrencyVersion>())
            if (entry.State == EntityState.Modified)
                entry.Entity.ConcurrencyVersion++;
    }
}
