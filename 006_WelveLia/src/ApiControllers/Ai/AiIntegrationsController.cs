/*
 * Exposes REST endpoints for managing stored connections to an external Operator service, each
 * holding a name, a base URL and a personal access token. Tokens are encrypted with ASP.NET Core
 * Data Protection before they are saved, and the list and create responses leave the encrypted
 * token out. The health-check and sources endpoints load a connection and pass it to the optional
 * operator service. The health check writes its outcome back to the connection. Both endpoints
 * answer 200 with a status or error payload, not an error code, when the service is absent or its
 * call fails.
 */
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Mcp;
using WelveLia.Infrastructure.Auth.ActionFilters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Управление внешними ИИ-интеграциями:
/// - operators — подключения к Operator (URL + PAT).
/// </summary>
[Authorize]
[ApiController]
[Route("api/v0/ai/integrations")]
[Tags("AI Integrations")]
[ActionAccessByPermission("ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey")]
public sealed class AiIntegrationsController : ControllerBase
{
    private readonly AiDbContext _db;
    private readonly IDataProtectionProvider _dpProvider;
    private readonly IMcpOperatorService? _operatorService;

    /// <summary>
    /// The operator service parameter defaults to null, so every method that uses it checks for
    /// null first.
    /// </summary>
    public AiIntegrationsController(AiDbContext dbContext, IDataProtectionProvider dataProtectionProvider, IMcpOperatorService? operatorService = null)
    {
        _db = dbContext;
        _dpProvider = dataProtectionProvider;
        _operatorService = operatorService;
    }

    /// <summary>Список подключений к Operator.</summary>
    [HttpGet("operators")]
    public async Task<IActionResult> ListOperators(CancellationToken cancellationToken)
    {
        // The projection leaves EncryptedPat out, so listings never return the token. Rows are
        // sorted by Name.
        var list = await _db.OperatorConnections
            .OrderBy(c => c.Name)
            .Select(c => new
            {
                c.Id,
                c.Name,
                c.BaseUrl,
                c.IsActive,
                c.HealthStatus,
                c.LastHealthCheck,
                c.CreatedAt
            })
            .ToListAsync(cancellationToken);

        return Ok(list);
    }

    /// <summary>Создать подключение к Operator. PAT шифруется через DataProtection.</summary>
    [HttpPost("operators")]
    [ActionAccessByPermission("ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey")]
    public async Task<IActionResult> CreateOperator([FromBody] CreateOperatorRequest request, CancellationToken cancellationToken)
    {
        // Any code that decrypts EncryptedPat must create its protector with this same purpose
        // string, or the stored values cannot be unprotected.
        var protector = _dpProvider.CreateProtector("OperatorPat");
        var encrypted = protector.Protect(request.Pat);

        var connection = new AI.Models.Operator.OperatorConnection
        {
            Name = request.Name,
            BaseUrl = request.BaseUrl.TrimEnd('/'),
            EncryptedPat = encrypted,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        _db.OperatorConnections.Add(connection);
        await _db.SaveChangesAsync(cancellationToken);

        return Ok(new { connection.Id, connection.Name, connection.BaseUrl, connection.IsActive });
    }

    /// <summary>Обновить подключение.</summary>
    [HttpPut("operators/{id:guid}")]
    [ActionAccessByPermission("ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey")]
    public async Task<IActionResult> UpdateOperator(Guid id, [FromBody] UpdateOperatorRequest request, CancellationToken cancellationToken)
    {
        // FindAsync returns null when no row has this key, which becomes a 404.
        var connection = await _db.OperatorConnections.FindAsync([id], cancellationToken);
        if (connection is null) return NotFound();

        // Null fields keep the current value, while an empty string for Name does overwrite it.
        connection.Name = request.Name ?? connection.Name;
        connection.BaseUrl = request.BaseUrl?.TrimEnd('/') ?? connection.BaseUrl;
        connection.IsActive = request.IsActive ?? connection.IsActive;
        // A null or empty Pat keeps the existing encrypted token, so this endpoint cannot clear a
        // token.
        if (!string.IsNullOrEmpty(request.Pat))
        {
            var protector = _dpProvider.CreateProtector("OperatorPat");
            connection.EncryptedPat = protector.Protect(request.Pat);
        }
        await _db.SaveChangesAsync(cancellationToken);
        return Ok();
    }

    /// <summary>Удалить подключение.</summary>
    [HttpDelete("operators/{id:guid}")]
    [ActionAccessByPermission("ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey")]
    public async Task<IActionResult> DeleteOperator(Guid id, CancellationToken cancellationToken)
    {
        var connection = await _db.OperatorConnections.FindAsync([id], cancellationToken);
        if (connection is null) return NotFound();
        // The connection is deleted only after it was found, so an unknown id gives 404 rather
        // than 204.
        _db.OperatorConnections.Remove(connection);
        await _db.SaveChangesAsync(cancellationToken);
        return NoContent();
    }

    /// <summary>Health-check подключения к Operator.</summary>
    [HttpPost("operators/{id:guid}/health")]
    public async Task<IActionResult> CheckHealth(Guid id, CancellationToken cancellationToken)
    {
        var connection = await _db.OperatorConnections.FindAsync([id], cancellationToken);
        if (connection is null) return NotFound();

        // With no operator service, the call answers 200 with status "unavailable" and leaves the
        // stored health fields unchanged.
        if (_operatorService is null)
        {
            return Ok(new { status = "unavailable", message = "Operator client не сконфигурирован" });
        }

        try
        {
            // A connection counts as healthy when listing its sources succeeds, and the number of
            // sources is reported with it.
            var sources = await _operatorService.ListSourcesAsync(connection, cancellationToken);
            connection.HealthStatus = "healthy";
            connection.LastHealthCheck = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);

            return Ok(new
            {
                status = "healthy",
                lastCheck = connection.LastHealthCheck,
                sourcesCount = sources.Count
            });
        }
        catch (Exception ex)
        {
            // Any exception marks the connection as "error" with a fresh timestamp, and the
            // exception message is returned in a 200 response.
            connection.HealthStatus = "error";
            connection.LastHealthCheck = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);

            return Ok(new { status = "error", message = ex.Message });
        }
    }

    /// <summary>Получить список источников данных из Operator.</summary>
    [HttpGet("operators/{id:guid}/sources")]
    public async Task<IActionResult> GetSources(Guid id, CancellationToken cancellationToken)
    {
        var connection = await _db.OperatorConnections.FindAsync([id], cancellationToken);
        if (connection is null) return NotFound();

        if (_operatorService is null)
        {
            // Without a service the result is an empty array. On failure the result is instead an
            // object holding the error and an empty sources array, so callers must handle both
            // shapes.
            return Ok(Array.Empty<object>());
        }

        try
        {
            var sources = await _operatorService.ListSourcesAsync(connection, cancellationToken);
            return Ok(sources);
        }
        catch (Exception ex)
        {
            return Ok(new { error = ex.Message, sources = Array.Empty<object>() });
        }
    }
}

/// <summary>
/// Creation requires all three values. The update record makes each field nullable so that a null
/// field is left unchanged.
/// </summary>
public sealed record CreateOperatorRequest(string Name, string BaseUrl, string Pat);
public sealed record UpdateOperatorRequest(string? Name, string? BaseUrl, string? Pat, bool? IsActive);
