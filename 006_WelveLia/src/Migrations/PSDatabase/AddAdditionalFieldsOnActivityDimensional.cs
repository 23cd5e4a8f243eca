/*
 * Adds four nullable columns to the BusinessKit.ActivityEvents table through an EF Core migration
 * bound to PSDatabaseContext: two single-precision numbers and two text values. Up creates them
 * and Down drops the same four, so applying and then rolling back returns the table to its earlier
 * shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240502104613_AddAdditionalFieldsOnActivityDimensional")]
    public partial class AddAdditionalFieldsOnActivityDimensional : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows simply get NULL and no default value
            // is needed.
            migrationBuilder.AddColumn<float>(
                name: "CpuUsage",
                schema: "BusinessKit",
                table: "ActivityEvents",
                type: "real",
                nullable: true);

            // The text type is given without a length, so paths of any size fit.
            migrationBuilder.AddColumn<string>(
                name: "ExecutablePath",
                schema: "BusinessKit",
                table: "ActivityEvents",
                type: "text",
                nullable: true);

            // This uses the same real type and nullability as CpuUsage, so both usage figures
            // store and read alike.
            migrationBuilder.AddColumn<float>(
                name: "MemoryUsage",
                schema: "BusinessKit",
                table: "ActivityEvents",
                type: "real",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VersionApp",
                schema: "BusinessKit",
                table: "ActivityEvents",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever values it holds, so rolling back loses any data
            // written since Up.
            migrationBuilder.DropColumn(
                name: "CpuUsage",
                schema: "BusinessKit",
                table: "ActivityEvents");

            migrationBuilder.DropColumn(
                name: "ExecutablePath",
                schema: "BusinessKit",
                table: "ActivityEvents");

            migrationBuilder.DropColumn(
                name: "MemoryUsage",
                schema: "BusinessKit",
                table: "ActivityEvents");

            // This is the last of the four columns Up added.
            migrationBuilder.DropColumn(
                name: "VersionApp",
                schema: "BusinessKit",
                table: "ActivityEvents");
        }
    }
}
