using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.ViewModels;

namespace WelveLia.Services.ProcessMapDashboard;

/// <summary>
/// Application service behind <c>ProcessMapDashboardController</c>. Composes
/// 3 reads (status counts, per-level totals, published-by-level) into the
/// task-page metrics DTO, and trigger+ownership reads into the spaces
/// dashboard DTO.
/// </summary>
public interface IProcessMapDashboardService : IScopedService
{
    /// <summary>
    /// Both dashboards take the caller's UserDto, which the ownership reads described above need.
    /// </summary>
    Task<ProcessMapDashboardsDto> GetAllDashboards(UserDto user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one entry per space, as a collection, rather than a single DTO.
    /// </summary>
    Task<IReadOnlyCollection<SpaceDashboardDto>> GetSpacesDashboard(UserDto user, CancellationToken cancellationToken = default);
}
