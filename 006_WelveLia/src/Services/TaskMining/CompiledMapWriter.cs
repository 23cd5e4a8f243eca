/*
 * Creates a new map and fills its first draft from compiled shapes, all within one delegate passed
 * to the context's ExecuteTransactionAsync. The map service creates the map and returns its map
 * and draft ids, and the draft id is the target for a batch of add commands built from the given
 * nodes and connectors. Every command gets the same server timestamp before the batch is applied.
 * Pending changes are saved before the delegate returns the two ids.
 */
using Microsoft.EntityFrameworkCore;

using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.TaskMining;

/// <summary>
///     <para>Persists compiled nodes and connectors as a new map draft
///     inside a single database transaction.</para>
/// </summary>
public sealed class CompiledMapWriter
{
    private readonly IMapApplicationService _mapService;
    private readonly PSDatabaseContext      _dbContext;

    public CompiledMapWriter(PSDatabaseContext dbContext, IMapApplicationService mapService)
    {
        _dbContext  = dbContext;
        _mapService = mapService;
    }

    public Task<(Guid MapId, Guid DraftId)> WriteNewMapAsync(
        string                 title,
        byte                   level,
        IReadOnlyList<CompiledNode>      nodes,
        IReadOnlyList<CompiledConnector> connectors,
        Services.Interfaces.Core.Identity.Users.UserDto user,
        CancellationToken      ct = default)
    {
        return _dbContext.ExecuteTransactionAsync<(Guid MapId, Guid DraftId)>(
            async (_, token) =>
            {
                // The notation is fixed to "bpmn", and the short user is built from the same user
                // id as a string.
                var (mapId, draftId) = await _mapService.CreateNewMapAsync(
                    title:   title,
                    notation: "bpmn",
                    level:   level,
                    userId:  user.Id,
                    user:    new ShortUserDto { Id = user.Id.ToString() },
                    ct:      token);

                var commands = new List<BaseMapCommand>();

                // Node commands are queued before connector commands, so the batch lists every
                // node before any connector that can point at its id; each command gets a fresh
                // action id while keeping the compiled node or connector id.
                foreach (var node in nodes)
                {
                    commands.Add(new AddNodeMapCommand
                    {
                        ActionId    = Guid.NewGuid(),
                        NodeId      = node.Id,
                        X           = node.X,
                        Y           = node.Y,
                        Width       = node.Width,
                        Height      = node.Height,
                        Type        = node.Type,
                        Label       = node.Label,
                        FillColor   = node.FillColor,
                        BorderColor = node.BorderColor,
                        TextColor   = node.TextColor,
                        FontSize    = node.FontSize,
                        BorderDashed = node.BorderDashed,
                    });
                }

                foreach (var conn in connectors)
                {
                    // Handles are converted through ConnectorAnchors.FromLegacyHandle, and every
                    // connector is written as an association. An empty waypoint list becomes null;
                    // a non-empty one is copied into a new list.
                    commands.Add(new AddConnectorMapCommand
                    {
                        ActionId     = Guid.NewGuid(),
                        ConnectorId  = conn.Id,
                        FromNodeId   = conn.FromNodeId,
                        ToNodeId     = conn.ToNodeId,
                        SourceAnchor = ConnectorAnchors.FromLegacyHandle(conn.SourceHandle),
                        TargetAnchor = ConnectorAnchors.FromLegacyHandle(conn.TargetHandle),
                        Type         = ConnectionType.Association,
                        Waypoints    = conn.Waypoints.Count > 0
                            ? conn.Waypoints.ToList()
                            : null,
                    });
                }

                // One Unix millisecond value is read once and stamped on all commands, so nodes
                // and connectors in the batch share one timestamp.
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var c in commands)
                    c.ServerTimestamp = nowMs;

                await _mapService.ApplyBatchChangesToDraftAsync(
                    user, mapId, draftId, commands,
                    ct: token);

                // Saving inside the delegate writes the batch within the same transaction, before
                // the ids are returned.
                await _dbContext.SaveChangesAsync(token);
                return (mapId, draftId);
            },
            null,
            ct);
    }
}
