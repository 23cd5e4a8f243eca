/*
 * An Entity Framework Core migration that runs one SQL update, with no reverse step. The update
 * sets a map projection's Version from 0 to 1 and increments its ConcurrencyVersion, but only when
 * the projection is not deleted, its map and branch have exactly one stored event, which is a
 * BranchForked at version 1, and no outbox message exists for that map.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20261023090000_RepairUneditedForkProjectionVersions")]
    public sealed partial class RepairUneditedForkProjectionVersions : Migration
    {
        /// <summary>
        /// With COUNT(*) = 1, MAX and MIN each read that single event, so the HAVING clause checks
        /// its version and type directly. The outbox check matches only on MapId, so a message for
        /// the map on any branch skips all of that map's projections.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql(
                """
                UPDATE "BusinessKit"."MapProjections" AS projection
                SET "Version" = 1,
                    "ConcurrencyVersion" = projection."ConcurrencyVersion" + 1
                WHERE projection."Version" = 0 AND NOT projection."IsDeleted"
                  AND EXISTS (
                    SELECT 1 FROM "EventStore"."Events" AS event
                    WHERE event."AggregateId" = projection."MapId"
                      AND event."BranchId" = projection."BranchId"
                    GROUP BY event."AggregateId", event."BranchId"
                    HAVING COUNT(*) = 1 AND MAX(event."Version") = 1
                      AND MIN(event."EventType") = 'BranchForked')
                  AND NOT EXISTS (
                    SELECT 1 FROM "EventStore"."ProjectionOutbox" AS message
                    WHERE message."AggregateId" = projection."MapId");
                """, suppressTransaction: false);

        /// <summary>
        /// Reverting this migration leaves the repaired versions at 1.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
