/*
 * Schema migration for the PSDatabaseContext model that adds a required boolean IsTemplateEdited
 * column to the BusinessKit.ApprovalProcesses table. EF Core runs Up when applying the migration
 * and Down when reverting it, so the two methods must stay mirror images.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable SWG006 // Using dynamic is only recommended for properties that do not have a definitive schema and could accept more than one type
#pragma warning disable S3925 // "ISerializable" implementation should comply with serialization design
#pragma warning disable S4487 // Unread "private" fields should be removed
#pragma warning disable CS8618
#pragma warning disable MA0166 // "DateTime.Now" used to get current date/time (use local DateTime only if this is intentional)

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260724073730_AddApprovalProcessIsTemplateEdited")]
    public partial class AddApprovalProcessIsTemplateEdited : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of false fills it in for rows that
            // already exist; without a default, adding it to a populated table would fail.
            migrationBuilder.AddColumn<bool>(
                name: "IsTemplateEdited",
                table: "ApprovalProcesses",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards every stored flag, and reapplying Up resets all rows to false.
            migrationBuilder.DropColumn(
                name: "IsTemplateEdited",
                table: "ApprovalProcesses",
                schema: "BusinessKit");
        }
    }
}
