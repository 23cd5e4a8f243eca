/*
 * Serves reporting over recorded AI token usage and lets callers list, create and update token
 * budgets. Every action queries the injected AiDbContext directly: usage rows are filtered by
 * creation time, grouped and aggregated in the database, and budgets are read or upserted by their
 * scope and scope id. When a caller gives no date range, the range runs from the start of the
 * current UTC month up to now. Every action needs the class-level view permission, and saving a
 * budget also needs the edit permission.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.TokenTracking;
using WelveLia.AI.Persistence;
using WelveLia.Infrastructure.Auth.ActionFilters;

namespace WelveLia.ApiControllers.Ai;

[Authorize]
[ApiController]
[ActionAccessByPermission(["ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"])]
[Route("api/v0/ai/statistics")]
[Tags("AI Statistics")]
public sealed class AiStatisticsController(AiDbContext dbContext) : ControllerBase
{
    /// <summary>Returns aggregated usage summary for the current month.</summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // The month boundary is midnight UTC on day 1. A call at 09:00 UTC on the 17th counts rows
        // from the 1st at 00:00 UTC onward.
        var startOfMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Grouping on a constant key folds every matching row into one group, so all the totals
        // come from one query. If the month has no rows, there is no group and the result is null,
        // which the response turns into zeros. The cast to double? makes the average null instead
        // of failing on an empty set.
        var monthStats = await dbContext.TokenUsages
            .Where(u => u.CreatedAt >= startOfMonth)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                TotalInput = g.Sum(u => u.InputTokens),
                TotalOutput = g.Sum(u => u.OutputTokens),
                TotalTokens = g.Sum(u => u.TotalTokens),
                RequestCount = g.Count(),
                AvgExecutionTimeMs = g.Average(u => (double?)u.ExecutionTimeMs)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Only an active budget with scope "global" feeds the summary. Without one, the budget
        // field is null.
        var budget = await dbContext.TokenBudgets
            .Where(b => b.Scope == "global" && b.IsActive)
            .FirstOrDefaultAsync(cancellationToken);

        // The tokens are multiplied by 100 before the cast and the division. For example, 250,000
        // tokens against a 1,000,000 limit gives 25,000,000 / 1,000,000 = 25.0, rounded to one
        // decimal. When there is no usage, the percentage is 0.0 and the average time stays null.
        return Ok(new
        {
            period = startOfMonth.ToString("yyyy-MM"),
            totalInput = monthStats?.TotalInput ?? 0,
            totalOutput = monthStats?.TotalOutput ?? 0,
            totalTokens = monthStats?.TotalTokens ?? 0,
            requestCount = monthStats?.RequestCount ?? 0,
            avgExecutionTimeMs = monthStats?.AvgExecutionTimeMs,
            budget = budget is not null
                ? new
                {
                    budget.MonthlyLimitTokens,
                    budget.AlertThresholdPercent,
                    budget.IsHardLimit,
                    usagePercent = monthStats?.TotalTokens > 0
                        ? Math.Round((double)(monthStats.TotalTokens * 100) / budget.MonthlyLimitTokens, 1)
                        : 0.0
                }
                : null
        });
    }

    /// <summary>Returns usage aggregated by user.</summary>
    [HttpGet("by-user")]
    public async Task<IActionResult> GetByUser(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        CancellationToken cancellationToken)
    {
        // Both bounds are inclusive. A missing 'from' means the start of the current UTC month,
        // and a missing 'to' means now.
        var startDate = from ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var endDate = to ?? DateTime.UtcNow;

        // Rows without a user are dropped. The rest are summed per user, and only the 50 largest
        // consumers by total tokens come back.
        var results = await dbContext.TokenUsages
            .Where(u => u.CreatedAt >= startDate && u.CreatedAt <= endDate && u.UserId != null)
            .GroupBy(u => u.UserId)
            .Select(g => new
            {
                UserId = g.Key,
                TotalTokens = g.Sum(u => u.TotalTokens),
                RequestCount = g.Count()
            })
            .OrderByDescending(x => x.TotalTokens)
            .Take(50)
            .ToListAsync(cancellationToken);

        return Ok(results);
    }

    /// <summary>Returns usage aggregated by operation type.</summary>
    [HttpGet("by-operation")]
    public async Task<IActionResult> GetByOperation(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        CancellationToken cancellationToken)
    {
        var startDate = from ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var endDate = to ?? DateTime.UtcNow;

        // Unlike the per-user report, this one keeps every row in the range and returns every
        // operation type, with no cap.
        var results = await dbContext.TokenUsages
            .Where(u => u.CreatedAt >= startDate && u.CreatedAt <= endDate)
            .GroupBy(u => u.OperationType)
            .Select(g => new
            {
                OperationType = g.Key,
                TotalTokens = g.Sum(u => u.TotalTokens),
                RequestCount = g.Count(),
                AvgExecutionTimeMs = g.Average(u => (double?)u.ExecutionTimeMs)
            })
            .OrderByDescending(x => x.TotalTokens)
            .ToListAsync(cancellationToken);

        return Ok(results);
    }

    /// <summary>Returns paginated recent usage entries.</summary>
    [HttpGet("details")]
    public async Task<IActionResult> GetDetails(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] string? operationType = null,
        [FromQuery] string? userId = null,
        CancellationToken cancellationToken = default)
    {
        // Each filter is added only when its value is non-empty, so an empty string behaves like
        // an absent parameter.
        var query = dbContext.TokenUsages.AsQueryable();

        if (!string.IsNullOrEmpty(operationType))
            query = query.Where(u => u.OperationType == operationType);

        if (!string.IsNullOrEmpty(userId))
            query = query.Where(u => u.UserId == userId);

        query = query.OrderByDescending(u => u.CreatedAt);

        // The count runs on the filtered query before paging, so 'total' covers all matching rows
        // and not just this page.
        var total = await query.CountAsync(cancellationToken);
        // Pages start at 1. With page 3 and pageSize 50, the query skips 100 rows and returns rows
        // 101 to 150, newest first.
        var items = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);

        return Ok(new { items, total, page, pageSize });
    }

    /// <summary>Returns all configured token budgets.</summary>
    [HttpGet("budgets")]
    public async Task<IActionResult> GetBudgets(CancellationToken cancellationToken)
    {
        var budgets = await dbContext.TokenBudgets
            .OrderBy(b => b.Scope)
            .ThenBy(b => b.ScopeId)
            .ToListAsync(cancellationToken);

        return Ok(budgets);
    }

    /// <summary>Creates or updates a token budget.</summary>
    [HttpPost("budgets")]
    [ActionAccessByPermission(["ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey"])]
    public async Task<IActionResult> UpsertBudget([FromBody] UpsertBudgetRequest request, CancellationToken cancellationToken)
    {
        // The pair of scope and scope id identifies a budget. A match is updated in place on the
        // tracked entity, otherwise a new budget is added.
        var existing = await dbContext.TokenBudgets
            .FirstOrDefaultAsync(b => b.Scope == request.Scope && b.ScopeId == request.ScopeId, cancellationToken);

        if (existing is not null)
        {
            existing.MonthlyLimitTokens = request.MonthlyLimitTokens;
            existing.AlertThresholdPercent = request.AlertThresholdPercent;
            existing.IsHardLimit = request.IsHardLimit;
            existing.IsActive = request.IsActive;
        }
        else
        {
            dbContext.TokenBudgets.Add(new AiTokenBudget
            {
                Scope = request.Scope,
                ScopeId = request.ScopeId,
                MonthlyLimitTokens = request.MonthlyLimitTokens,
                AlertThresholdPercent = request.AlertThresholdPercent,
                IsHardLimit = request.IsHardLimit,
                IsActive = request.IsActive
            });
        }

        // One save persists either the update or the insert.
        await dbContext.SaveChangesAsync(cancellationToken);
        return Ok();
    }
}
