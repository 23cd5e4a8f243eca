/*
 * Migration that drops TaskRecordId from GrayRecorderLogs and collapses MatadataEvents rows that
 * share a Guid into one row per Guid. Each statement numbers the rows of a Guid by ascending
 * EventTime. The first row is kept as the survivor. UIClickEvents and KeyboardInputEvents that
 * point at a later duplicate are repointed to the survivor before the duplicates are deleted, so
 * no event row is left referring to a removed Id.
 */
using System;

using WelveLia.Infrastructure.Persistence.Context;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231120100559_FixDuplicatedMetadata")]
    public partial class FixDuplicatedMetadata : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "TaskRecordId",
                table: "GrayRecorderLogs",
                schema: "BusinessKit");

            // Example: Guid G has Id 5 (earlier EventTime, row_number 1) and Id 9 (row_number 2).
            // A click with MetadataId 9 matches the row where row_number > 1, the inner subquery
            // finds G, and the outer one sets MetadataId to 5. Clicks on survivors are left
            // unchanged.
            migrationBuilder.Sql(@"
                ;with cte as (SELECT *, row_number() OVER(PARTITION BY ""Guid"" ORDER BY ""EventTime"" asc) FROM ""BusinessKit"".""MatadataEvents"")
                UPDATE ""BusinessKit"".""UIClickEvents"" as bku
                SET ""MetadataId"" = (SELECT ""Id"" FROM cte WHERE cte.row_number = 1 AND cte.""Guid"" = (SELECT ""Guid"" FROM cte WHERE bku.""MetadataId"" = cte.""Id""))
                FROM cte
                WHERE bku.""MetadataId"" = cte.""Id"" AND cte.row_number > 1
            ");

            // Same repointing as for clicks, applied to keyboard input events; it must also run
            // before the delete below.
            migrationBuilder.Sql(@"
                ;with cte as (SELECT *, row_number() OVER(PARTITION BY ""Guid"" ORDER BY ""EventTime"" asc) FROM ""BusinessKit"".""MatadataEvents"")
                UPDATE ""BusinessKit"".""KeyboardInputEvents"" as bku
                SET ""MetadataId"" = (SELECT ""Id"" FROM cte WHERE cte.row_number = 1 AND cte.""Guid"" = (SELECT ""Guid"" FROM cte WHERE bku.""MetadataId"" = cte.""Id""))
                FROM cte
                WHERE bku.""MetadataId"" = cte.""Id"" AND cte.row_number > 1
            ");

            // Keeps only row_number 1 for each Guid, the row the two updates above repointed to.
            migrationBuilder.Sql(@"
                ;with cte as (
	                SELECT *, row_number() OVER(PARTITION BY ""Guid"" ORDER BY ""EventTime"" asc)
	                FROM ""BusinessKit"".""MatadataEvents""
                )
                DELETE FROM ""BusinessKit"".""MatadataEvents"" 
                WHERE ""Id"" in (select ""Id"" from cte where row_number > 1)
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-adds the column as a non-nullable uuid, with a default so that existing rows get
            // a value.
            migrationBuilder.AddColumn<Guid>(
                name: "TaskRecordId",
                table: "GrayRecorderLogs",
                schema: "BusinessKit",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));
        }
    }
}
