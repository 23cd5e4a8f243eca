/*
 * Undoes this approval-template migration by dropping four tables from the BusinessKit schema when
 * the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddApprovalTemplate : Migration
    {

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deputy and approver tables go first and templates last, because a database refuses
            // to drop a table that other tables still reference by foreign key.
            migrationBuilder.DropTable(
                    name: "ApprovalStageDeputies",
                    schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalStageApprovers",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalStages",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalTemplates",
                schema: "BusinessKit");
        }
    }
}
