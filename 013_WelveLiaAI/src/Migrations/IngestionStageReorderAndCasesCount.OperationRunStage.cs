/*
 * Rewrites stored operation-run stage values so that runs recorded at the 'semantic' stage read
 * 'embedding'; Down is empty, so reverting this migration leaves the rewritten values in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;
#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260911092506_IngestionStageReorderAndCasesCount")]
    public partial class IngestionStageReorderAndCasesCount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows holding exactly 'semantic' change, and a second run finds none left to
            // update.
            migrationBuilder.Sql("""
UPDATE "AiOperationRun" SET "CurrentStage" = 'embedding' WHERE "CurrentStage" = 'semantic';
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
