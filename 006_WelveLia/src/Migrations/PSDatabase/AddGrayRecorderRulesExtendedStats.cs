/*
 * Adds five integer counter columns to the GrayRecorderRules table in the BusinessKit schema, and
 * removes them again on rollback. Up creates each column as NOT NULL with a default of 0, so rows
 * already in the table get a value. Down drops the same five columns, and any counts stored in
 * them are lost. The attributes bind the migration to PSDatabaseContext and give it the identifier
 * EF Core uses to order it among that context's migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231212190456_AddGrayRecorderRulesExtendedStats")]
    public partial class AddGrayRecorderRulesExtendedStats : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, the default of 0 fills every existing row, which
            // lets the column be added to a table that already has data.
            migrationBuilder.AddColumn<int>(
                name: "EventsCount",
                table: "GrayRecorderRules",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);

            // The five AddColumn calls share one shape and do not depend on each other, so their
            // order does not matter.
            migrationBuilder.AddColumn<int>(
                name: "FoundProcessesCount",
                table: "GrayRecorderRules",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "LogsCount",
                table: "GrayRecorderRules",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MarkedActionsCount",
                table: "GrayRecorderRules",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MarkedEventsCount",
                table: "GrayRecorderRules",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up column for column.
            migrationBuilder.DropColumn(
                name: "EventsCount",
                table: "GrayRecorderRules",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "FoundProcessesCount",
                table: "GrayRecorderRules",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LogsCount",
                table: "GrayRecorderRules",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "MarkedActionsCount",
                table: "GrayRecorderRules",
                schema: "BusinessKit");

            // With this last drop, the table's columns match their state before Up ran.
            migrationBuilder.DropColumn(
                name: "MarkedEventsCount",
                table: "GrayRecorderRules",
                schema: "BusinessKit");
        }
    }
}
