/*
 * Gathers workday telemetry from the database as worktime, program and employee sections, each
 * built by its own read-only queries on the one injected context. GetMetrics runs the three
 * builders in turn and assembles their results, and several section fields are set to null. The
 * employee section ends with summary statistics of how many recorders each department holds, which
 * Depth computes in memory.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

public class WorkdayPhotoMetricsProvider : IAnalyticMetricsProvider<WorkdayPhotoBlock>, IScopedService
{
    private readonly PSDatabaseContext _context;

    public WorkdayPhotoMetricsProvider(PSDatabaseContext dataContext)
    {
        _context = dataContext;
    }

    public async Task<WorkdayPhotoBlock> GetMetrics(CancellationToken token)
    {
        // The builders are awaited one after another rather than started together, because an EF
        // Core context does not allow concurrent operations.
        WorkdayPhotoBlock block = new()
        {
            Worktime = await BuildWorktimeAsync(token),
            Programs = await BuildProgramsAsync(token),
            Employees = await BuildEmployeesAsync(token)
        };

        return block;
    }

    private async Task<WorkdayWorktimeMetrics> BuildWorktimeAsync(CancellationToken token)
    {
        // This is true as soon as one non-deleted recorder has at least one schedule. Deleted
        // recorders are ignored even if they have schedules.
        bool workScheduleConfigured = await _context.TaskRecorders
            .AsNoTracking()
            .AnyAsync(recorder => !recorder.IsDeleted && recorder.Schedules.Any(), token);

        return new WorkdayWorktimeMetrics
        {
            WorkScheduleConfigured = workScheduleConfigured,
            ProductiveTimePerEmployee = null,
            UnproductiveTimePerEmployee = null,
            IdleTimePerEmployee = null,
            WorkdayStart = null,
            WorkdayEnd = null,
            WorkdayDuration = null
        };
    }

    private async Task<WorkdayProgramsMetrics> BuildProgramsAsync(CancellationToken token)
    {
        // The projection pulls only scalar fields, and the database works out each program's
        // department count and whether it has a group.
        var programs = await _context.WorkingPrograms
            .AsNoTracking()
            .Include(program => program.Departments)
            .Select(program => new
            {
                program.Id,
                program.Name,
                program.CreationDate,
                DepartmentsCount = program.Departments.Count,
                HasGroup = program.Group != null
            })
            .ToListAsync(token);

        Dictionary<string, int> settingsCategories = new Dictionary<string, int>
        {
            ["productive"] = 0,
            ["unproductive"] = 0,
            ["neutral"] = 0,
            ["unclassified"] = 0
        };

        // Every program is counted under the unclassified key, so three programs leave the map at
        // 0, 0, 0, 3 and the ratio below is 1. With no programs the ratio is null.
        foreach (var program in programs)
        {
            settingsCategories["unclassified"]++;
        }

        // This counts all rows of the department set directly, separately from the per-program
        // counts above.
        int departmentTotal = await _context.WorkingProgramDepartments.CountAsync(token);

        return new WorkdayProgramsMetrics
        {
            CountProgramsTotal = programs.Count,
            ProgramsByCategory = settingsCategories,
            ProgramsUnclassifiedRatio = programs.Count is 0 ? null : 1d,
            ProgramsCategoryChangedUniqueUsers = null,
            ProgramsCreatedUniqueUsers30d = null,
            ProgramsCreatedUniqueUsersTotal = null,
            DepartmentTotal = departmentTotal
        };
    }

    private async Task<WorkdayEmployeesMetrics> BuildEmployeesAsync(CancellationToken token)
    {
        var recorders = await _context.TaskRecorders
            .AsNoTracking()
            .Where(recorder => !recorder.IsDeleted)
            .Select(recorder => new
            {
                recorder.Id,
                recorder.Employee,
                recorder.Department
            })
            .ToListAsync(token);

        int employeesTotal = recorders.Count;
        // A null, empty or whitespace-only department counts as having none, and such recorders
        // are left out of the grouping below.
        int employeesWithoutDepartment = recorders.Count(recorder => string.IsNullOrWhiteSpace(recorder.Department));

        // This yields one value per distinct department string, holding its recorder count, so
        // departments A, A, B give 2 and 1. Grouping uses the exact string, so names that differ
        // only in case form separate groups.
        List<double> values = recorders
            .Where(recorder => !string.IsNullOrWhiteSpace(recorder.Department))
            .GroupBy(recorder => recorder.Department!)
            .Select(group => (double)group.Count())
            .ToList();

        return new WorkdayEmployeesMetrics
        {
            EmployeesTotal = employeesTotal,
            EmployeesWithoutDepartment = employeesWithoutDepartment,
            EmployeesPerDepartment = Depth(values)
        };
    }

    /// <summary>
    /// Returns null for an empty list, and otherwise the max, mean, median and min, each rounded to
    /// two decimals.
    /// </summary>
    private static DepthMetrics? Depth(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        List<double> sorted = values.OrderBy(value => value).ToList();
        int medianIndex = sorted.Count / 2;
        // An odd count takes the middle item, and an even count averages the two middle ones.
        // Sorted 1, 2, 3, 4 gives index 2 and a median of (2 + 3) / 2 = 2.5.
        double median = sorted.Count % 2 == 1
            ? sorted[medianIndex]
            : (sorted[medianIndex - 1] + sorted[medianIndex]) / 2;

        return new DepthMetrics
        {
            Max = Math.Round(sorted[^1], 2),
            Avg = Math.Round(values.Average(), 2),
            Median = Math.Round(median, 2),
            Min = Math.Round(sorted[0], 2)
        };
    }
}
