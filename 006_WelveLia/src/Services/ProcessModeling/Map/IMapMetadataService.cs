/*
 * Reads and writes per-map metadata (title, identifier, level and additional cost) and lists
 * titles and deleted maps. Every write takes the acting user, either as a Guid or as a UserDto.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map;

public interface IMapMetadataService : IScopedService
{
    Task UpdateMapTitleAsync(Guid mapId, string newTitle, Guid userId, CancellationToken ct = default);
    Task UpdateMapIdentifierAsync(Guid mapId, string identifier, Guid userId, CancellationToken ct = default);
    /// <summary>
    /// Two level setters exist: this one takes the full UserDto, the next only a user id, and both
    /// return the level as a byte.
    /// </summary>
    Task<byte> ChangeMapLevelAsync(Guid mapId, byte newLevel, UserDto user, CancellationToken ct = default);
    Task<byte> UpdateMapLevelAsync(Guid mapId, byte newLevel, Guid userId, CancellationToken ct = default);
    /// <summary>
    /// A null additional cost is accepted, which matches the nullable value the getter returns.
    /// </summary>
    Task UpdateMapAdditionalCostAsync(Guid mapId, decimal? additionalCost, Guid userId, CancellationToken ct = default);
    Task<decimal?> GetMapAdditionalCostAsync(Guid mapId, CancellationToken ct = default);
    Task<Dictionary<Guid, string>> GetMapTitlesAsync(IEnumerable<Guid> mapIds, CancellationToken ct = default);
    Task<List<DeletedMapInfo>> GetDeletedMapsAsync(CancellationToken ct = default);
}
