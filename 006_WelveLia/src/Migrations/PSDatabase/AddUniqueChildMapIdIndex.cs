/*
 * Soft-deletes surplus active edges in the BusinessKit MapLinkEdges table, then adds a unique
 * index so each ChildMapId has at most one edge whose IsDeleted is false. The SQL must run before
 * CreateIndex, because the index cannot be built while active duplicates exist.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20260402190853_AddUniqueChildMapIdIndex")]
    public partial class AddUniqueChildMapIdIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Remove duplicate edges before creating the unique index.
            // Keep the most recently updated edge for each ChildMapId.
            migrationBuilder.Sql(@"
                WITH ranked AS (
                    SELECT ""Id"",
                           ROW_NUMBER() OVER (PARTITION BY ""ChildMapId"" ORDER BY ""LastUpdatedAt"" DESC) AS rn
                    FROM ""BusinessKit"".""MapLinkEdges""
                    WHERE ""IsDeleted"" = false
                )
                UPDATE ""BusinessKit"".""MapLinkEdges""
                SET ""IsDeleted"" = true
                FROM ranked
                WHERE ""BusinessKit"".""MapLinkEdges"".""Id"" = ranked.""Id"" AND ranked.rn > 1;
            ", suppressTransaction: false);

            // The filter limits uniqueness to rows with IsDeleted false, so soft-deleted
            // duplicates never conflict. For example, three active edges for one ChildMapId get rn
            // 1, 2 and 3; the latter two are marked deleted and one stays.
            migrationBuilder.CreateIndex(
                name: "IX_MapLinkEdges_ChildMapId_Active_Unique",
                schema: "BusinessKit",
                table: "MapLinkEdges",
                column: "ChildMapId",
                unique: true,
                filter: "\"IsDeleted\" = false");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the index is dropped; edges soft-deleted by Up stay deleted.
            migrationBuilder.DropIndex(
                name: "IX_MapLinkEdges_ChildMapId_Active_Unique",
                schema: "BusinessKit",
                table: "MapLinkEdges");
        }
    }
}
