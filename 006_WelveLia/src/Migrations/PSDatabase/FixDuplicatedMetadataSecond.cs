using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20231213135025_FixDuplicatedMetadataSecond")]
public partial class FixDuplicatedMetadataSecond : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Within each Guid, row_number 1 is the earliest event by EventTime. Clicks pointing at
        // any later row get that row's Id. Example: A at 10:00 and B at 10:05 share a Guid, so
        // clicks on B move to A.
        migrationBuilder.Sql(@"
                ;with cte as (SELECT *, row_number() OVER(PARTITION BY ""Guid"" ORDER BY ""EventTime"" asc) FROM ""BusinessKit"".""MatadataEvents"")
                UPDATE ""BusinessKit"".""UIClickEvents"" as bku
                SET ""MetadataId"" = (SELECT ""Id"" FROM cte WHERE cte.row_number = 1 AND cte.""Guid"" = (SELECT ""Guid"" FROM cte WHERE bku.""MetadataId"" = cte.""Id""))
                FROM cte
                WHERE bku.""MetadataId"" = cte.""Id"" AND cte.row_number > 1
            ");
        
        // Same redirect for keyboard events, also needed before the delete.
        migrationBuilder.Sql(@"
                ;with cte as (SELECT *, row_number() OVER(PARTITION BY ""Guid"" ORDER BY ""EventTime"" asc) FROM ""BusinessKit"".""MatadataEvents"")
                UPDATE ""BusinessKit"".""KeyboardInputEvents"" as bku
                SET ""MetadataId"" = (SELECT ""Id"" FROM cte WHERE cte.row_number = 1 AND cte.""Guid"" = (SELECT ""Guid"" FROM cte WHERE bku.""MetadataId"" = cte.""Id""))
                FROM cte
                WHERE bku.""MetadataId"" = cte.""Id"" AND cte.row_number > 1
            ");

        
        // Runs only after both redirects, so no click or keyboard event still references a row it
        // removes. The row_number 1 row of each Guid is kept.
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
    }
}
