using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Common.Events;

/// <summary>
/// Event wrapper for entity deleted events. Allows for easier event handling and
/// avoids the need to specify the entity type first as required by <see cref="EntityDeletedEvent{TEntity}"/> static generic methods.
/// </summary>
public static class EntityDeletedEvent
{
	/// <summary>
	/// TEntity is inferred from the argument, so callers never name the type. Outside this assembly
	/// this is the only way to create the event.
	/// </summary>
	public static EntityDeletedEvent<TEntity> WithEntity<TEntity>(TEntity entity) where TEntity : IEntity
	{
		return new EntityDeletedEvent<TEntity>(entity);
	}
}

/// <summary>
/// Events raised when an entity is deleted.
/// </summary>
/// <typeparam name="TEntity">Type of the entity which was deleted</typeparam>
public class EntityDeletedEvent<TEntity> : DomainEvent where TEntity : IEntity
{
	// We force the creation of events via the static wrapper class to simplify
	// creation of this generic type. Users shouldn't have to think about specifying
	// the type explicitly.
	internal EntityDeletedEvent(TEntity entity)
	{
		// No null check is made; the entity is stored as given.
		Entity = entity;
	}

	/// <summary>
	/// The entity that was recently deleted.
	/// </summary>
	public TEntity Entity { get; }
}
