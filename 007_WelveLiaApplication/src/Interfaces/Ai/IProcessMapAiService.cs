/*
 * Declares the creation of a space from an AiTreeDto for a user, returning the new map id and its
 * root name.
 */
using WelveLia.Application.DTOs.Gpt.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.Ai;

public interface IProcessMapAiService
{
    Task<(Guid MapId, string RootName)> CreateSpaceAsync(AiTreeDto originalMap, UserDto user, CancellationToken cancellationToken);
}
