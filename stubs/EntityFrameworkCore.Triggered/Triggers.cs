// Stand-in for EntityFrameworkCore.Triggered (the library is not served by any registry): the
// after-save trigger contract the project implements.
namespace EntityFrameworkCore.Triggered;

public enum ChangeType { Added, Modified, Deleted, Insert = Added, Update = Modified, Delete = Deleted }

public interface ITriggerContext<out TEntity> where TEntity : class
{
    TEntity Entity { get; }
    ChangeType ChangeType { get; }
}

public interface IAfterSaveTrigger<in TEntity> where TEntity : class
{
    Task AfterSave(ITriggerContext<TEntity> context, CancellationToken cancellationToken);
}

internal sealed class TriggerContext<TEntity>(TEntity entity, ChangeType changeType) : ITriggerContext<TEntity> where TEntity : class
{
    public TEntity Entity { get; } = entity;
    public ChangeType ChangeType { get; } = changeType;
}
