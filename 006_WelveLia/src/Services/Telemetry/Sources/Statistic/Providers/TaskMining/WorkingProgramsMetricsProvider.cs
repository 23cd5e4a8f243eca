/*
 * Reports how many working programs exist and how many distinct departments they reference. It
 * loads every program with its departments and does the counting in memory.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class WorkingProgramsMetricsProvider : IAnalyticMetricsProvider<WorkingProgramsMetrics>, IScopedService
{
    private readonly PSDatabaseContext _context;

    public WorkingProgramsMetricsProvider(PSDatabaseContext dataContext)
    {
        _context = dataContext;
    }

    public async Task<WorkingProgramsMetrics> GetMetrics(CancellationToken token)
    {
        List<WelveLia.Domain.TaskRecorder.Entities.WorkingProgram> programs = await _context.WorkingPrograms
            .Include(wp => wp.Departments)
            .ToListAsync(token);

        WorkingProgramsMetrics result = new WorkingProgramsMetrics
        {
            TotalProgramsCount = programs.Count,
            TotalDepartmentsCount = programs.SelectMany(p => p.Departments).Distinct().Count()
        };

        return result;
    }
}
