/*
 * Declares cascade property resolution for one map on behalf of a user, with the tree type
 * defaulting to Main. The second method returns the node relations next to the values as a named
 * tuple.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map.Cascade;

public interface ICascadePropertyResolver
{
    Task<IReadOnlyCollection<CascadePropertyValue>> GetCascadeValuesAsync(
        Guid mapId,
        UserDto user,
        CancellationToken ct,
        TreeType treeType = TreeType.Main);

    Task<(IReadOnlyCollection<CascadePropertyValue> Values, IReadOnlyCollection<CascadeNodeRelation> Relations)>
        GetCascadeValuesWithRelationsAsync(
            Guid mapId,
            UserDto user,
            CancellationToken ct,
            TreeType treeType = TreeType.Main);
}
