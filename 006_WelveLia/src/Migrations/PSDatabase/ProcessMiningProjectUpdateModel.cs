/*
 * Schema migration for the context named in its attribute: Up adds two non-null boolean columns,
 * isExpanded and isSelected, to BusinessKit.E2EProcessSteps, and Down drops both so the step can
 * be rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240206151018_ProcessMiningProjectUpdateModel")]
    public partial class ProcessMiningProjectUpdateModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row, which lets a non-nullable column be
            // added to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "isExpanded",
                schema: "BusinessKit",
                table: "E2EProcessSteps",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Same pattern for isSelected, so existing rows start with the flag off.
            migrationBuilder.AddColumn<bool>(
                name: "isSelected",
                schema: "BusinessKit",
                table: "E2EProcessSteps",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored flag values.
            migrationBuilder.DropColumn(
                name: "isExpanded",
                schema: "BusinessKit",
                table: "E2EProcessSteps");

            migrationBuilder.DropColumn(
                name: "isSelected",
                schema: "BusinessKit",
                table: "E2EProcessSteps");
        }
    }
}
