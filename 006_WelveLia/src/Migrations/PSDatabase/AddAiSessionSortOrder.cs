/*
 * Adds a nullable integer SortOrder column to the BusinessKit.AiSessions table for the
 * PSDatabaseContext model, and Down drops it again.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20261001064140_AddAiSessionSortOrder")]
public partial class AddAiSessionSortOrder : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable means existing rows get null, so no default value is needed.
        migrationBuilder.AddColumn<int>(
            name: "SortOrder",
            table: "AiSessions",
            type: "integer",
            schema: "BusinessKit",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any stored sort values.
        migrationBuilder.DropColumn(
            name: "SortOrder",
            table: "AiSessions",
            schema: "BusinessKit");
    }
}
