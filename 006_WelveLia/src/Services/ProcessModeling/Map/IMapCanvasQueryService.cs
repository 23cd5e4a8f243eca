/*
 * Loads one branch of a map as a MapDto canvas for the given user; the cancellation token has no
 * default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map;

public interface IMapCanvasQueryService
{
    Task<MapDto> GetCanvasAsync(
        Guid mapId,
        Guid branchId,
        UserDto user,
        CancellationToken ct);
}
