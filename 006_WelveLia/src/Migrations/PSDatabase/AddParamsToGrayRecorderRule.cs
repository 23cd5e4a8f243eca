/*
 * Entity Framework Core migration that adds two non-nullable columns to the GrayRecorderRules
 * table in the BusinessKit schema, and removes them on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20241227115640_AddParamsToGrayRecorderRule")]

public partial class AddParamsToGrayRecorderRule : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows that already exist get true here, because a non-nullable column needs a value to
        // fill them.
        migrationBuilder.AddColumn<bool>(
            name: "AutoCalculatingParamsEnabled",
            table: "GrayRecorderRules",
            type: "boolean",
            schema: "BusinessKit",
            nullable: false,
            defaultValue: true);

        // Rows that already exist get 0.
        migrationBuilder.AddColumn<int>(
            name: "MaxClusterSize",
            table: "GrayRecorderRules",
            type: "integer",
            schema: "BusinessKit",
            nullable: false,
            defaultValue: 0);
    }

    /// <summary>
    /// Dropping the columns discards their stored values, so rolling back and applying Up again
    /// resets every row to true and 0.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "AutoCalculatingParamsEnabled",
            table: "GrayRecorderRules",
            schema: "BusinessKit");

        migrationBuilder.DropColumn(
            name: "MaxClusterSize",
            table: "GrayRecorderRules",
            schema: "BusinessKit");
    }
}
