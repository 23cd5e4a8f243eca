using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <summary>
    /// Moves ingestion jobs of sources 1 and 2 that sit at stages 1 to 3 with status 0 or 6 back to stage 0.
    /// Also adds the nullable CasesCount column to the ingestion jobs table.
    /// </summary>
    [DbContext(typeof(AiDbContext))]
    [Migration("20260911092506_IngestionStageReorderAndCasesCount")]
    public partial class IngestionStageReorderAndCasesCount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Jobs of sources 1 and 2 parked at stages 1 to 3 with status 0 or 6 are reset to stage 0.
            migrationBuilder.Sql(
                """
                UPDATE ai."IngestionJobs"
                SET "Stage" = 0
                WHERE "Source" IN (1, 2) AND "Stage" BETWEEN 1 AND 3 AND "Status" IN (0, 6);
                """);

            // The column is nullable with no default, so rows already in the table get NULL, not a
            // count; readers must treat NULL as an unknown case count.
            migrationBuilder.AddColumn<int>(
                name: "CasesCount",
                schema: "ai",
                table: "IngestionJobs",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down only drops the column and its stored counts. Jobs reset to stage 0 in Up stay
            // at stage 0 after rollback.
            migrationBuilder.DropColumn(
                name: "CasesCount",
                schema: "ai",
                table: "IngestionJobs");
        }
    }
}
