/*
 * Fetches the map with the given id together with its approval process, returning the map itself
 * as the result.
 */
using System;
using System.Linq;
using Ardalis.Specification;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Infrastructure.Repositories.Specifications.Approval
{
    // Спецификация: карта + её ApprovalProcess без элементов
    public sealed class MapWithApprovalSpec : Specification<Map, Map>
    {
        public MapWithApprovalSpec(Guid mapId)
        {
            Query.Where(m => m.Id == mapId)
                 .Include(m => m.ApprovalProcess); // подгружаем процесс согласования

            // Identity projection: the result type is Map, so each row is returned as the loaded
            // entity.
            Query.Select(m => m);
        }
    }
}
