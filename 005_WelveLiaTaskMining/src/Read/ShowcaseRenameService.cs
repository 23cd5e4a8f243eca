/*
 * Renames process and operation rows in the current run by writing the trimmed name to LlmName.
 * Both methods take the same path: select the current epoch, read the model's RunId, find the row
 * by run and local id, check department access if a set is given, then save. Any failed check
 * returns false without saving.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read;

public class ShowcaseRenameService
{
    private readonly TaskMiningDbContext _context;
    private readonly ModelStore _modelStore;

    public ShowcaseRenameService(TaskMiningDbContext context, ModelStore modelStore)
    {
        _context = context;
        _modelStore = modelStore;
    }

    /// <summary>
    /// Renames a process in the current run; returns false on no run, a blank name, no matching
    /// row or, under a department policy, no occurrence on an allowed-department trace, and true
    /// only after saving.
    /// </summary>
    public async Task<bool> RenameProcessAsync(int localId, string name, CancellationToken cancellationToken,
        IReadOnlySet<string>? allowedDepartments = null)
    {
        // Runs before the current model is read, so the RunId used below comes after epoch
        // selection.
        await _modelStore.EnsureCurrentEpochSelectedAsync(cancellationToken);
        var model = await _modelStore.GetCurrentAsync(cancellationToken);
        if (model?.RunId is not { } epoch || string.IsNullOrWhiteSpace(name)) return false;
        var item = await _context.EpisodeProcesses.FirstOrDefaultAsync(
            x => x.RunId == epoch && x.LocalId == localId, cancellationToken);
        if (item is null) return false;
        // A process passes only if its Id is among the process ids returned for the allowed
        // departments in this run.
        if (allowedDepartments is not null && !await ProcessReadService.AllowedDepartmentProcessIds(_context, epoch, allowedDepartments)
                .ContainsAsync(item.Id, cancellationToken))
            return false;
        item.LlmName = name.Trim();
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Follows the same steps as RenameProcessAsync, but department access is checked against the
    /// operation's own Department field.
    /// </summary>
    public async Task<bool> RenameOperationAsync(int localId, string name, CancellationToken cancellationToken,
        IReadOnlySet<string>? allowedDepartments = null)
    {
        await _modelStore.EnsureCurrentEpochSelectedAsync(cancellationToken);
        var model = await _modelStore.GetCurrentAsync(cancellationToken);
        if (model?.RunId is not { } epoch || string.IsNullOrWhiteSpace(name)) return false;
        var item = await _context.Operations.FirstOrDefaultAsync(
            x => x.RunId == epoch && x.LocalId == localId, cancellationToken);
        if (item is null) return false;
        // A null or empty department passes only if the set holds NO_DEPARTMENT; for example,
        // Department "" with the set {"Sales"} returns false.
        if (allowedDepartments is not null && !(string.IsNullOrEmpty(item.Department)
                ? allowedDepartments.Contains("NO_DEPARTMENT")
                : allowedDepartments.Contains(item.Department)))
            return false;
        item.LlmName = name.Trim();
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
