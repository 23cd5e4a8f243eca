/*
 * Adds two columns to the BusinessKit.Nodes table for the PSDatabaseContext model: a nullable text
 * Number and a required integer Time. Down drops the same two columns to undo Up.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240304065834_AddedProcessNumberAndTimeToNode")]
    public partial class AddedProcessNumberAndTimeToNode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Number is nullable, so existing rows simply hold null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "Number",
                schema: "BusinessKit",
                table: "Nodes",
                type: "text",
                nullable: true);

            // Time is non-nullable, so the default of 0 is what existing rows receive when the
            // column is added.
            migrationBuilder.AddColumn<int>(
                name: "Time",
                schema: "BusinessKit",
                table: "Nodes",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Any values stored in Number and Time are lost when this runs.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Number",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropColumn(
                name: "Time",
                schema: "BusinessKit",
                table: "Nodes");
        }
    }
}
