/*
 * Loads every property template group from the database as a DTO, sorted by the group's Order,
 * with each group listing the ids of its property templates.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.MapConfiguration;

public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
{
    /// <summary>
    /// When onlyVisible is true, only templates marked Visible are listed, but every group is still
    /// returned, even one left with an empty id array.
    /// </summary>
    public async Task<IReadOnlyCollection<PropertyTemplateGroupGetDto>> Get(bool onlyVisible, CancellationToken cancellationToken = default)
    {
        // EF Core runs the nested filter, sort and projection in the query, so ids inside each
        // group follow the template Order.
        var data = await _dbContext.PropertyTemplateGroups
                                   .OrderBy(p => p.Order)
                                   .Select(p => new PropertyTemplateGroupGetDto(
                                       p.Id,
                                       p.Title,
                                       p.IsDefault,
                                       p.Order,
                                       p.PropertyTemplates.Where(x => onlyVisible == false || x.Visible)
                                                            .OrderBy(x => x.Order)
                                                            .Select(x => x.Id)
                                                            .ToArray()
                                   ))
                                   .ToArrayAsync(cancellationToken);

        // An empty table yields an empty array, not null.
        return data;
    }
}
