/*
 * Schema migration for the PSDatabaseContext model that adds two optional text columns, MarkerEnd
 * and MarkerStart, to the BusinessKit.Connectors table. Up adds both columns and Down drops the
 * same two, so applying and then reverting leaves the table as before.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231127102159_AddedMarkerTypes")]
    public partial class AddedMarkerTypes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with a null default, so existing connector rows need no backfill and stay
            // null until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "MarkerEnd",
                schema: "BusinessKit",
                table: "Connectors",
                type: "text",
                nullable: true,
                defaultValue: null);

            // Same settings as MarkerEnd.
            migrationBuilder.AddColumn<string>(
                name: "MarkerStart",
                schema: "BusinessKit",
                table: "Connectors",
                type: "text",
                nullable: true,
                defaultValue: null);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any marker values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "MarkerEnd",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "MarkerStart",
                schema: "BusinessKit",
                table: "Connectors");
        }
    }
}
