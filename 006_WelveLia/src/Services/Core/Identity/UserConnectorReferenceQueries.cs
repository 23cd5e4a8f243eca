/*
 * Builds EF Core queries over user-to-connector references that find users linked to exactly one
 * connector. Both public extensions first apply the private filter, which drops every reference
 * whose user also references a different connector, and then narrow the result to the requested
 * connectors. One returns the distinct user ids as a query the caller can still compose; the other
 * groups by connector and counts distinct users into a dictionary in a single database round trip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Services.Core.Identity
{
    public static class UserConnectorReferenceQueries
    {
        public static IQueryable<string> SelectUserIdsExclusiveToConnector(
            this IQueryable<UserConnectorReference> references,
            int connectorId)
        {
            var candidates = references
                .WhereUserHasNoOtherConnector()
                .Where(reference => reference.Connector.Id == connectorId);
            // Distinct is needed because a user may hold several references to the same connector
            // and would otherwise be returned once per reference.
            return candidates.Select(reference => reference.UserId).Distinct();
        }

        public static Task<Dictionary<int, int>> CountUsersExclusiveToConnectorsAsync(
            this IQueryable<UserConnectorReference> references,
            IReadOnlyCollection<int> connectorIds,
            CancellationToken cancellationToken)
        {
            // The Contains call becomes an SQL IN list; a connector with no exclusive users has no
            // group, so it is absent from the dictionary rather than mapped to zero.
            var candidates = references
                .WhereUserHasNoOtherConnector()
                .Where(reference => connectorIds.Contains(reference.Connector.Id));
            return candidates
                .GroupBy(reference => reference.Connector.Id)
                .Select(connectorReferences => new
                {
                    ConnectorId = connectorReferences.Key,
                    UsersCount = connectorReferences.Select(reference => reference.UserId).Distinct().Count()
                })
                .ToDictionaryAsync(
                    connectorUsers => connectorUsers.ConnectorId,
                    connectorUsers => connectorUsers.UsersCount,
                    cancellationToken);
        }

        private static IQueryable<UserConnectorReference> WhereUserHasNoOtherConnector(
            this IQueryable<UserConnectorReference> references)
        {
            // The correlated subquery runs over the same queryable, so any filter the caller
            // applied before this call also limits the other references checked. Example: a user
            // linked to connectors 1 and 2 is dropped for both, while a user linked twice to
            // connector 1 is kept.
            return references.Where(reference => !references.Any(other =>
                other.UserId == reference.UserId && other.Connector.Id != reference.Connector.Id));
        }
    }
}
