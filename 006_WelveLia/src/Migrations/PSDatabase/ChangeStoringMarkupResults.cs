/*
 * Migrates the PostgreSQL schema "BusinessKit" for Entity Framework Core. It drops two log tables
 * and replaces the boolean IsMarked on GrayRecorderLogs with an integer Status, keeping marked
 * rows as 3. It also adds two integer columns to GrayRecorderProcesses and creates
 * GrayRecorderLogActions as children of processes. The steps run in order, so the Status data copy
 * sits between adding Status and dropping IsMarked.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using System;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20250604072703_ChangeStoringMarkupResults")]
    public partial class ChangeStoringMarkupResults : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS keeps the step from failing when the table is already absent, and CASCADE
            // also removes dependent objects such as foreign keys that reference it.
            migrationBuilder.Sql("DROP TABLE IF EXISTS \"BusinessKit\".\"GrayRecorderLogNodes\" CASCADE;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS \"BusinessKit\".\"GrayRecorderLogEvents\" CASCADE;");

            // Non-nullable with default 0, so every existing row holds a value before the update
            // below overwrites it.
            migrationBuilder.AddColumn<int>(
                name: "Status",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Must run after Status exists and before IsMarked is dropped. A row with IsMarked
            // true gets 3; false, or NULL under SQL CASE rules, gets 0.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""GrayRecorderLogs""
SET ""Status"" =  (CASE WHEN ""IsMarked"" THEN 3 ELSE 0 END);");

            // After this, the old flag survives only as Status 3 versus 0.
            migrationBuilder.DropColumn(
                name: "IsMarked",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            // Existing process rows receive 0 here and in SourceGrayLogId below.
            migrationBuilder.AddColumn<int>(
                name: "DurationInSeconds",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SourceGrayLogId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.CreateTable(
                name: "GrayRecorderLogActions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    StartEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    GrayRecorderProcessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrayRecorderLogActions", x => x.Id);
                    // Cascade delete removes a process's actions when that process row is deleted.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogActions_GrayRecorderProcesses_GrayRecorderPr~",
                        column: x => x.GrayRecorderProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key column so actions can be looked up by process.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogActions_GrayRecorderProcessId",
                schema: "BusinessKit",
                table: "GrayRecorderLogActions",
                column: "GrayRecorderProcessId");
        }
    }
}
