/*
 * An Entity Framework Core migration for PSDatabaseContext that adds three required boolean
 * columns, ShowName, ShowNumber and ShowTime, to the BusinessKit.Callout table. Down drops the
 * same three columns, so applying and then reverting it leaves the table's columns as they were.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240306092636_AddedSystemPropsToCallout")]
    public partial class AddedSystemPropsToCallout : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows already in Callout need a value, and the
            // default of false supplies it.
            migrationBuilder.AddColumn<bool>(
                name: "ShowName",
                schema: "BusinessKit",
                table: "Callout",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // ShowNumber follows the same pattern, so existing callouts start with it false.
            migrationBuilder.AddColumn<bool>(
                name: "ShowNumber",
                schema: "BusinessKit",
                table: "Callout",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // ShowTime also starts false on every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "ShowTime",
                schema: "BusinessKit",
                table: "Callout",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so reapplying Up brings every row back
            // as false.
            migrationBuilder.DropColumn(
                name: "ShowName",
                schema: "BusinessKit",
                table: "Callout");

            migrationBuilder.DropColumn(
                name: "ShowNumber",
                schema: "BusinessKit",
                table: "Callout");

            migrationBuilder.DropColumn(
                name: "ShowTime",
                schema: "BusinessKit",
                table: "Callout");
        }
    }
}
