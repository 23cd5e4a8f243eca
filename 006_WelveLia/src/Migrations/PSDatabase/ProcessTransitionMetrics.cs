/*
 * Rolling back this migration drops two tables, each in its own schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class ProcessTransitionMetrics : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema argument is needed because a table name alone would target the default
            // schema, not BusinessKit.
            migrationBuilder.DropTable(
                name: "EventLogHypotheses",
                schema: "BusinessKit");

            // This table is dropped from the Metrics schema, not the BusinessKit schema used
            // above.
            migrationBuilder.DropTable(
                name: "ProcessTransitionMetrics",
                schema: "Metrics");
        }
    }
}
