/*
 * Immutable records pairing each actor with a system and the number of events linking them.
 */
using WelveLia.AI.Persistence.Entities;
namespace WelveLia.AI.Models.Graph.Dto;

public sealed record ActorSystemMatrix(
    ActorSystemUsage[] Usages
);

public sealed record ActorSystemUsage(
    Guid ActorId,
    string ActorName,
    Guid SystemId,
    string SystemName,
    int EventCount
);
