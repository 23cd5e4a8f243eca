/*
 * Seeder contract: a settable integer Priority plus an async step that seeds data through the
 * given database context.
 */
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Persistence.Initialization;

public interface ICustomSeeder
{
    int Priority { get; set; }

    Task InitializeAsync(PSDatabaseContext masterDbContext, CancellationToken cancellationToken);
}
