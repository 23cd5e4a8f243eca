/*
 * Entity Framework Core migration for PSDatabaseContext: Up adds a non-nullable boolean
 * IsPartOfCompositePrimaryKey column to BusinessKit.DataSetFields, and Down removes it again.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase;
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250213080354_AddIsPartOfCompositePkDatasetField")]
public partial class AddIsPartOfCompositePkDatasetField : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of false fills existing rows, so the column can be added as non-nullable on
        // a table that already has data.
        migrationBuilder.AddColumn<bool>(
            name: "IsPartOfCompositePrimaryKey",
            schema: "BusinessKit",
            table: "DataSetFields",
            type: "boolean",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards its stored values, so rolling back and reapplying resets
        // every row to false.
        migrationBuilder.DropColumn(
            name: "IsPartOfCompositePrimaryKey",
            schema: "BusinessKit",
            table: "DataSetFields");
    }
}
