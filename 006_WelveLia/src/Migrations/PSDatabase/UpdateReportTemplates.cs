/*
 * Up and Down change the ReportTemplates table in the BusinessKit schema of the database behind
 * PSDatabaseContext, through the EF Core migration pipeline. Up removes five boolean flag columns
 * and renames two others in place, so those two keep their stored values under the new names. Down
 * undoes the renames and re-creates the five dropped columns, which restores the earlier schema
 * but not the dropped data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240115143803_UpdateReportTemplates")]
    public partial class UpdateReportTemplates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each of these five drops deletes the column along with every row's value in it, so
            // Down can only re-add empty columns.
            migrationBuilder.DropColumn(
                name: "NeedAgreement",
                table: "ReportTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "NeedAllocation",
                table: "ReportTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "NeedChangeRegistrationSheet",
                table: "ReportTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "NeedElementProperties",
                table: "ReportTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "NeedNewSectionLine",
                table: "ReportTemplates",
                schema: "BusinessKit");

            // A rename keeps existing row values, so a template that had NeedProcessImage set to
            // true reads NeedNumbersInPages as true after Up.
            migrationBuilder.RenameColumn(
                name: "NeedProcessImage",
                table: "ReportTemplates",
                schema: "BusinessKit",
                newName: "NeedNumbersInPages");

            // The same carry-over applies here: old NeedNotationElementDescriptions values become
            // NeedBreakPages values.
            migrationBuilder.RenameColumn(
                name: "NeedNotationElementDescriptions",
                table: "ReportTemplates",
                schema: "BusinessKit",
                newName: "NeedBreakPages");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Renaming back restores the original names with whatever values the renamed columns
            // hold at the time Down runs.
            migrationBuilder.RenameColumn(
                name: "NeedNumbersInPages",
                table: "ReportTemplates",
                schema: "BusinessKit",
                newName: "NeedProcessImage");

            migrationBuilder.RenameColumn(
                name: "NeedBreakPages",
                table: "ReportTemplates",
                schema: "BusinessKit",
                newName: "NeedNotationElementDescriptions");

            // The re-created columns are non-nullable, so existing rows need a value, and
            // defaultValue false supplies it.
            migrationBuilder.AddColumn<bool>(
                name: "NeedAgreement",
                table: "ReportTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "NeedAllocation",
                table: "ReportTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "NeedChangeRegistrationSheet",
                table: "ReportTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "NeedElementProperties",
                table: "ReportTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            // After this last add, all five columns dropped in Up exist again, and every existing
            // template holds false in each of them, whatever it held before Up.
            migrationBuilder.AddColumn<bool>(
                name: "NeedNewSectionLine",
                table: "ReportTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);
        }
    }
}
