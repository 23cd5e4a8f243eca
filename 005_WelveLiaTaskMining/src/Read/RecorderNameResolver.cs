/*
 * Turns recorder ids into display names, choosing employee, then monitor name, then a numbered
 * fallback label. ResolveAsync fetches the matching recorder rows in one query and maps each id to
 * that name paired with its position.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read;

/// <summary>
/// Resolves recorder ids into the display name.
/// Preference order: employee -> monitor name -> "Сотрудник #N".
/// </summary>
public class RecorderNameResolver
{
    private readonly TaskMiningDbContext _context;

    public RecorderNameResolver(TaskMiningDbContext context)
    {
        _context = context;
    }

    public static string Fallback(int recorderId) => $"Сотрудник #{recorderId}";

    /// <summary>
    /// Whitespace-only values count as missing, so an employee of "  " falls through to the monitor
    /// name.
    /// </summary>
    public static string DisplayName(int recorderId, string? employee, string? monitorName)
    {
        if (!string.IsNullOrWhiteSpace(employee))
        {
            return employee;
        }

        if (!string.IsNullOrWhiteSpace(monitorName))
        {
            return monitorName;
        }

        // Reached only when both names are null, empty or whitespace; for id 7 this yields a label
        // ending in "#7".
        return Fallback(recorderId);
    }

    /// <summary>Batch lookup; ids with no recorder row are simply absent from the result.</summary>
    public async Task<IReadOnlyDictionary<int, (string Name, string? Position)>> ResolveAsync(
        IReadOnlyCollection<int> recorderIds,
        CancellationToken cancellationToken)
    {
        if (recorderIds.Count == 0)
        {
            // Skips the database round trip for an empty id list.
            return new Dictionary<int, (string, string?)>();
        }

        var rows = await _context.Recorders
            .Where(recorder => recorderIds.Contains(recorder.Id))
            .Select(recorder => new { recorder.Id, recorder.Employee, recorder.Name, recorder.Position })
            .ToListAsync(cancellationToken);

        // Ids with no recorder row get no entry here, rather than a Fallback name.
        return rows.ToDictionary(
            row => row.Id,
            row => (DisplayName(row.Id, row.Employee, row.Name), row.Position));
    }
}
