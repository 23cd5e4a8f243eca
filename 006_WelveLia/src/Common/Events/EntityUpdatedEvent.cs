using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Common.Events;

/// <summary>
/// Event wrapper for entity updated events. Allows for easier event handling and
/// avoids the need to specify the entity type first as required by <see cref="EntityUpdatedEvent{TEntity}"/> static generic methods.
/// </summary>
public static class EntityUpdatedEvent
{
	/// <summary>
	/// TEntity is inferred from the argument, so callers never name the type. Outside this assembly
	/// this is the only way to create the event.
	/// </summary>
	public static EntityUpdatedEvent<TEntity> WithEntity<TEntity>(TEntity entity) where TEntity : IEntity
	{
		return new EntityUpdatedEvent<TEntity>(entity);
	}
}

/// <summary>
/// Event raised when an entity is updated.
/// </summary>
/// <typeparam name="TEntity">Type of the entity which was updated</typeparam>
public class EntityUpdatedEvent<TEntity> : DomainEvent where TEntity : IEntity
{
	// We force the creation of events via the static wrapper class to simplify
	// creation of this generic type. Users shouldn't have to think about specifying
	// the type explicitly.
	internal EntityUpdatedEvent(TEntity entity)
	{
		// No null check is made; the entity is stored as given.
		Entity = entity;
	}

	/// <summary>
	/// The entity that was recently updated.
	/// </summary>
	public TEntity Entity { get; }
}
