/*
 * Entity Framework Core migration that adds a non-nullable integer TransitionSystemCount column to
 * the BusinessKit.GrayRecorderProcesses table, and removes it again on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250822125942_AddTransitionCountToGrayRecorderProcess")]
public partial class AddTransitionCountToGrayRecorderProcess : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of 0 gives existing rows a value, so they meet the non-null rule when the
        // column is added.
        migrationBuilder.AddColumn<int>(
            name: "TransitionSystemCount",
            schema: "BusinessKit",
            table: "GrayRecorderProcesses",
            type: "integer",
            nullable: false,
            defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any stored counts, so rolling back loses that data.
        migrationBuilder.DropColumn(
            name: "TransitionSystemCount",
            schema: "BusinessKit",
            table: "GrayRecorderProcesses");
    }
}
