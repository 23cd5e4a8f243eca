// Stand-in for EntityFrameworkCore.Triggered's UseTriggers (the library is not served by any
// registry): a SaveChanges interceptor notes the added, modified and deleted entities and, once the
// save succeeded, runs each registered IAfterSaveTrigger<T> whose T the entity is, built from the
// application service provider.
using EntityFrameworkCore.Triggered;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace EntityFrameworkCore.Triggered.Extensions;

public class TriggersOptionsBuilder
{
    internal List<Type> Triggers { get; } = [];

    public TriggersOptionsBuilder AddTrigger<TTrigger>() where TTrigger : class
    {
        Triggers.Add(typeof(TTrigger));
        return this;
    }
}

public static class TriggersDbContextOptionsBuilderExtensions
{
    public static DbContextOptionsBuilder UseTriggers(this DbContextOptionsBuilder builder, Action<TriggersOptionsBuilder>? configure = null)
    {
        var triggers = new TriggersOptionsBuilder();
        configure?.Invoke(triggers);
        return builder.AddInterceptors(new TriggerInterceptor(triggers.Triggers));
    }
}

internal sealed class TriggerInterceptor(IReadOnlyList<Type> triggerTypes) : SaveChangesInterceptor
{
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbContext, List<(object Entity, ChangeType Change)>> _pending = new();

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Capture(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Capture(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        RunAsync(eventData.Context, CancellationToken.None).GetAwaiter().GetResult();
        return result;
    }

    public override async ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        await RunAsync(eventData.Context, cancellationToken);
        return result;
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        if (eventData.Context != null) _pending.Remove(eventData.Context);
    }

    private void Capture(DbContext? context)
    {
        if (context is null) return;
        _pending.AddOrUpdate(context, context.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(e => (e.Entity, e.State switch
            {
                EntityState.Added => ChangeType.Added,
                EntityState.Modified => ChangeType.Modified,
                _ => ChangeType.Deleted
            }))
            .ToList());
    }

    private async Task RunAsync(DbContext? context, CancellationToken cancellationToken)
    {
        if (context is null || !_pending.TryGetValue(context, out var pending)) return;
        _pending.Remove(context);
        var services = context.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()?.ApplicationServiceProvider
                       ?? context.GetInfrastructure();
        foreach (var triggerType in triggerTypes)
        {
            object? trigger = null;
            foreach (var face in triggerType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAfterSaveTrigger<>)))
            {
                var entityType = face.GetGenericArguments()[0];
                foreach (var (entity, change) in pending.Where(p => entityType.IsInstanceOfType(p.Entity)))
                {
                    trigger ??= ActivatorUtilities.GetServiceOrCreateInstance(services, triggerType);
                    var triggerContext = Activator.CreateInstance(typeof(TriggerContext<>).MakeGenericType(entityType), entity, change)!;
                    await (Task)face.GetMethod(nameof(IAfterSaveTrigger<object>.AfterSave))!.Invoke(trigger, [triggerContext, cancellationToken])!;
                }
            }
        }
    }
}
