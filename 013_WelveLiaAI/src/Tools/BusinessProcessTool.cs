using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Models.Audit;

namespace WelveLia.AI.Tools;

/// <summary>
/// Lists and creates business processes for the agent. Each call opens its own DI scope; problems
/// come back as text starting with ❌, as in the other tools.
/// </summary>
public class BusinessProcessTool(IServiceProvider serviceProvider)
{
    /// <summary>The session's user; set by the agent per request and the owner of created processes.</summary>
    public Guid CurrentUserId { get; set; } = SystemActorIds.AiSystem;

    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(ListBusinessProcesses);
        yield return AIFunctionFactory.Create(CreateBusinessProcess);
    }

    [Description("Lists business processes (id and name), newest first. Optional filter by a part of the name.")]
    public async Task<string> ListBusinessProcesses(
        [Description("Part of the process name (optional)")] string? nameFilter = null,
        CancellationToken cancellationToken = default)
    {
        await using var scope = serviceProvider.CreateAiToolAsyncScope();
        var query = scope.ServiceProvider.GetRequiredService<AiDbContext>().BusinessProcesses.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(nameFilter))
            query = query.Where(process => EF.Functions.ILike(process.Name, "%" + nameFilter.Trim() + "%"));
        var processes = await query.OrderByDescending(process => process.CreatedAt).Take(50)
            .Select(process => new { process.Id, process.Name }).ToListAsync(cancellationToken);
        return processes.Count == 0
            ? "Бизнес-процессов не найдено"
            : string.Join("\n", processes.Select(process => $"- {process.Name} (id: {process.Id})"));
    }

    [Description("Creates a business process with the given name (1..100 characters) and returns its id.")]
    public async Task<string> CreateBusinessProcess(
        [Description("Process name")] string name,
        [Description("Description (optional)")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        name = name?.Trim() ?? string.Empty;
        if (name.Length is 0 or > 100)
            return "❌ Имя бизнес-процесса должно содержать от 1 до 100 символов";

        await using var scope = serviceProvider.CreateAiToolAsyncScope();
        var guardError = await scope.ServiceProvider.GetRequiredService<IAiActionAuthorizer>()
            .CheckAsync(AiProtectedAction.IngestEventLog, cancellationToken);
        if (guardError != null) return guardError;

        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var now = DateTime.UtcNow;
        var process = new BusinessProcess
        {
            Id = Guid.NewGuid(), Name = name, Description = description,
            OwnerUserId = CurrentUserId, CreatedAt = now, UpdatedAt = now,
        };
        dbContext.BusinessProcesses.Add(process);
        await dbContext.SaveChangesAsync(cancellationToken);
        return $"✅ Бизнес-процесс «{name}» создан (id: {process.Id})";
    }
}
