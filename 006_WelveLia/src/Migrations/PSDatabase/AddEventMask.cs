/*
 * Adds three columns in the BusinessKit schema: a required boolean IsEnrich on TaskRecords and a
 * nullable text EventMask on two log-event tables. Entity Framework Core runs Up to apply the
 * migration and Down to revert it, and Down drops the same three columns.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231005112200_AddEventMask")]
    public partial class AddEventMask : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so defaultValue false is what lets existing TaskRecords
            // rows receive a value when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsEnrich",
                table: "TaskRecords",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);

            // Being nullable, existing rows simply get null here and no default is required.
            migrationBuilder.AddColumn<string>(
                name: "EventMask",
                table: "TaskRecorderProjectLogEvents",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<string>(
                name: "EventMask",
                table: "GrayRecorderLogEvents",
                type: "text",
                nullable: true,
                schema: "BusinessKit");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards the stored values. Re-running Up afterwards gives IsEnrich false
            // and EventMask null, not the earlier data.
            migrationBuilder.DropColumn(
                "IsEnrich", "TaskRecords", schema: "BusinessKit");

            migrationBuilder.DropColumn(
                "EventMask", "TaskRecorderProjectLogEvents", schema: "BusinessKit");

            migrationBuilder.DropColumn(
                "EventMask", "GrayRecorderLogEvents", schema: "BusinessKit");

        }
    }
}
