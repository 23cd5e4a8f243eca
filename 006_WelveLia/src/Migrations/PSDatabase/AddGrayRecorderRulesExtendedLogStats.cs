/*
 * Adds three integer counter columns to the BusinessKit.GrayRecorderLogs table in the
 * PSDatabaseContext schema and empties the recorder tables. Up adds the columns, then runs one SQL
 * batch that deletes every row from the processes, log nodes, log events and logs tables. Down
 * drops the same three columns but restores none of the deleted rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231213074702_AddGrayRecorderRulesExtendedLogStats")]
    public partial class AddGrayRecorderRulesExtendedLogStats : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so it needs defaultValue 0 to give existing rows a value
            // when it is added, even though the later DELETE removes those rows.
            migrationBuilder.AddColumn<int>(
                name: "EventsCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Same shape as EventsCount: integer, non-null, 0 for existing rows.
            migrationBuilder.AddColumn<int>(
                name: "MarkedActionsCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Third counter, also defaulting to 0.
            migrationBuilder.AddColumn<int>(
                name: "MarkedEventsCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // очищаем данные в таблицах записей  т.к. в зависимости от содержимого может возникать исключение при попытке получить список (напр. объединений)
            migrationBuilder.Sql("DELETE FROM \"BusinessKit\".\"GrayRecorderProcesses\";\nDELETE FROM \"BusinessKit\".\"GrayRecorderLogNodes\";\nDELETE FROM \"BusinessKit\".\"GrayRecorderLogEvents\";\nDELETE FROM \"BusinessKit\".\"GrayRecorderLogs\";");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops only the columns Up added; the SQL DELETE in Up has no counterpart here, so a
            // rollback leaves the recorder tables empty.
            migrationBuilder.DropColumn(
                name: "EventsCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            migrationBuilder.DropColumn(
                name: "MarkedActionsCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            migrationBuilder.DropColumn(
                name: "MarkedEventsCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

        }
    }
}
