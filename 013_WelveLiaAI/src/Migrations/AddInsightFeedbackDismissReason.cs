/*
 * An Entity Framework Core migration for AiDbContext that adds a nullable text column
 * DismissReason to the ai.InsightFeedbacks table in Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260622155054_AddInsightFeedbackDismissReason")]
    public partial class AddInsightFeedbackDismissReason : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no default value and hold null after
            // the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "DismissReason",
                schema: "ai",
                table: "InsightFeedbacks",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes any reasons already stored, and a later Up brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "DismissReason",
                schema: "ai",
                table: "InsightFeedbacks");
        }
    }
}
