/*
 * Entity Framework Core schema migration for PSDatabaseContext: Up adds two non-nullable bigint
 * columns to BusinessKit.TransitionMetrics, and Down drops the same two columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240222040847_AddMinMaxColumnsForTransitionMetrics")]
public partial class AddMinMaxColumnsForTransitionMetrics : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, rows that already exist receive the default 0 when
        // it is added, rather than being left null.
        migrationBuilder.AddColumn<long>(
            name: "PeriodMaxInSeconds",
            schema: "BusinessKit",
            table: "TransitionMetrics",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        // Same shape as the max column, so rows written before this migration hold 0 in both
        // columns.
        migrationBuilder.AddColumn<long>(
            name: "PeriodMinInSeconds",
            schema: "BusinessKit",
            table: "TransitionMetrics",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any values stored in it since Up ran; applying Up again
        // restores the column filled with 0.
        migrationBuilder.DropColumn(
            name: "PeriodMaxInSeconds",
            schema: "BusinessKit",
            table: "TransitionMetrics");

        // Mirrors the first drop for the min column.
        migrationBuilder.DropColumn(
            name: "PeriodMinInSeconds",
            schema: "BusinessKit",
            table: "TransitionMetrics");
    }
}
