/*
 * An abstract Identity-backed context that adds cross-cutting behaviour for the contexts built on
 * it. While the model is built, it adds a soft-delete query filter and applies every configuration
 * in the assembly except the AI and audit ones. Before each save, sync or async, it runs the
 * concurrency-version step on the change tracker.
 */
using WelveLia.AI.Persistence.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;

using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Configuration;

using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Infrastructure.Persistence.Context;

public abstract class BaseDbContext : IdentityDbContext<
    ApplicationUser, ApplicationRole, string, IdentityUserClaim<string>,
    IdentityUserRole<string>, IdentityUserLogin<string>,
    ApplicationRoleClaim, IdentityUserToken<string>>
{ 
    protected BaseDbContext(DbContextOptions options)
        : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
        // EF Core reports a pending-model-changes warning, and may throw, when the model differs
        // from the latest migration snapshot. Ignoring it lets migrations run despite such drift.
        optionsBuilder.ConfigureWarnings(warnings =>
            warnings.Ignore(RelationalEventId.PendingModelChangesWarning));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // This runs before the base call and the assembly scan, so it only visits entity types the
        // model already holds, such as those found from DbSet properties. It hides rows whose
        // DeletedOn is set.
        modelBuilder.AppendGlobalQueryFilter<ISoftDelete>(s => s.DeletedOn == null);

        base.OnModelCreating(modelBuilder);

        // Исключаем из применения по сборке конфигурации, которые должны быть применены для других ДБФайлов/контекстов
        modelBuilder.ApplyConfigurationsFromAssembly(
            typeof(PSDatabaseContext).Assembly,
            t => 
                !typeof(IAiEntityConfiguration).IsAssignableFrom(t)
                && !typeof(IAuditEntityConfiguration).IsAssignableFrom(t)
        );
    }

    /// <summary>
    /// EF Core's parameterless SaveChanges calls this overload with true, so overriding it covers
    /// both sync entry points.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Called before the base save, so whatever it writes into tracked entries is part of the
        // same database write.
        ChangeTracker.ApplyConcurrencyVersions();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Mirrors the sync path so async saves get the same version handling.
        ChangeTracker.ApplyConcurrencyVersions();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }
}
