/*
 * Reverts the insight suppression rule schema change by dropping the rules table and the
 * PigInsights column that referenced a rule, both in the ai schema.
 */
#pragma warning disable CA1861

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    public partial class AddInsightSuppressionRule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "InsightSuppressionRules",
                schema: "ai");

            // Dropping the column discards any stored rule references on existing insights.
            migrationBuilder.DropColumn(
                name: "SuppressedByRuleId",
                table: "PigInsights",
                schema: "ai");
        }
    }
}
