/*
 * Contract for applying an AI map request to one branch of one map on behalf of a user, returning
 * an AiMapApplyResult.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Gpt;
using WelveLia.Common.Extensions;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.AiAssistant.MapApply;

public interface IAiMapApplyService
{
    Task<AiMapApplyResult> ApplyAsync(
        UserDto user,
        Guid mapId,
        Guid branchId,
        ApplyAiMapRequest request,
        CancellationToken ct);
}
