/*
 * Extends the BusinessKit schema with a GrayRecorderRules table and links four existing tables to
 * it through a nullable GrayRecorderRuleId column. Up adds the columns first, then creates the
 * rules table and indexes each new column. It adds the foreign keys only after that, because a key
 * needs both its column and its principal table to exist. Down reverses this: it drops the four
 * keys before the table they point at, then the indexes, and finally the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231207111307_AddGrayRecorderRules")]
    public partial class AddGrayRecorderRules : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in TaskRecorders get null and need no
            // default value or backfill; the same holds for the three columns below.
            migrationBuilder.AddColumn<Guid>(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "uuid",
                nullable: true);

            // The rules table is created before any foreign key, because the keys below reference
            // its Id. Id has no database default, so every insert must supply a uuid. State is a
            // required integer and Name may be null.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRules",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    State = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key gives each foreign key the unique target it needs.
                    table.PrimaryKey("PK_GrayRecorderRules", x => x.Id);
                });

            // PostgreSQL does not index foreign key columns by itself, so each referencing column
            // gets its own index here, named in the IX_Table_Column pattern.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "GrayRecorderRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "GrayRecorderRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "GrayRecorderRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogs_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                column: "GrayRecorderRuleId");

            // No onDelete action is passed, so the key uses the builder's default of no action.
            // Deleting a rule still referenced by a log row is rejected, while a null
            // GrayRecorderRuleId stays allowed. The same applies to the three keys below.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRecorderLogs_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GrayRecorderProcesses_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjects_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id");
        }

        /// <summary>
        /// The order matters here because PostgreSQL will not drop GrayRecorderRules while foreign
        /// keys still reference it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_GrayRecorderLogs_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_GrayRecorderProcesses_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjects_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            // The table can be dropped at this point because all four keys that point at it were
            // removed just above.
            migrationBuilder.DropTable(
                name: "GrayRecorderRules",
                schema: "BusinessKit");

            // Indexes are removed before their columns are dropped, and these steps touch only the
            // four referencing tables.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorders_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjects_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropIndex(
                name: "IX_GrayRecorderProcesses_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses");

            migrationBuilder.DropIndex(
                name: "IX_GrayRecorderLogs_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            // Dropping the columns last discards any rule links stored in existing rows. Running
            // Up again re-adds the columns with null values only.
            migrationBuilder.DropColumn(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropColumn(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropColumn(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses");

            migrationBuilder.DropColumn(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");
        }
    }
}
