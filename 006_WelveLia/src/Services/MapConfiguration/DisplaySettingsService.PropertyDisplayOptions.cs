/*
 * Loads one template group's property templates from the database and returns them as id and
 * display-name pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Models;

namespace WelveLia.Services.MapConfiguration;

public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
{
    public async Task<IReadOnlyCollection<IdTitleDto<int>>> GetPropertyDisplayOptionsAsync(
        Guid groupId,
        CancellationToken cancellationToken)
    {
        // Flattens the templates of groups matching groupId, sorted by ascending Order within each
        // group; an unknown id yields an empty array rather than null.
        var templates = await _dbContext.PropertyTemplateGroups
            .Where(p => p.Id == groupId)
            .SelectMany(p => p.PropertyTemplates
                .OrderBy(x => x.Order)
                .Select(x => new IdTitleDto<int>(x.Id, x.DisplayName)))
            .ToArrayAsync(cancellationToken);

        // The materialized array itself is returned as the read-only result.
        return templates;
    }
}
