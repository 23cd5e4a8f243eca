/*
 * Declares reading a ProcessModelSnapshot for a ProcessModelTarget on behalf of a user,
 * asynchronously and with cancellation.
 */
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.ProcessModeling;

public interface IProcessModelSnapshotProvider
{
    Task<ProcessModelSnapshot> ReadAsync(
        ProcessModelTarget target,
        UserDto user,
        CancellationToken cancellationToken);
}
