/*
 * Adds the BusinessKit.GrayRecorderProcesses table to the PostgreSQL schema, and removes it again
 * on rollback. Up creates the table with a uuid primary key and three optional foreign keys. It
 * then indexes each foreign-key column. Down only drops the table, which also takes its indexes
 * and constraints with it.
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
    [Migration("20231102144322_AddGrayRecorderProcess")]
    /// <inheritdoc />
    public partial class AddGrayRecorderProcess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The three principal tables in BusinessKit must already exist when this runs, or the
            // foreign-key constraints cannot be created.
            migrationBuilder.CreateTable(
                name: "GrayRecorderProcesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Probability = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: true),
                    GrayRecorderLogId = table.Column<Guid>(type: "uuid", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Id has no database default, so inserting code must supply the Guid.
                    table.PrimaryKey("PK_GrayRecorderProcesses", x => x.Id);
                    // No onDelete is given, so the default NoAction applies. Deleting a referenced
                    // log row fails while a process row still points to it.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_GrayRecorderLogs_GrayRecorderLogId",
                        column: x => x.GrayRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id");
                    // The tilde marks a name that was shortened to fit PostgreSQL's 63-byte
                    // identifier limit. Any new name must stay within that limit.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_TaskRecorderProjects_TaskRecorderProj~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                    // TaskRecorderId is an integer column, unlike the other two uuid keys. It must
                    // keep matching the type of TaskRecorders.Id.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_TaskRecorders_TaskRecorderId",
                        column: x => x.TaskRecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id");
                });

            // PostgreSQL does not index foreign-key columns by itself. These indexes speed up
            // joins and the checks made when a referenced row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_GrayRecorderLogId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "GrayRecorderLogId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_TaskRecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "TaskRecorderProjectId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table loses all its rows, so rolling back is not reversible for data.
            migrationBuilder.DropTable(
                name: "GrayRecorderProcesses",
                schema: "BusinessKit");
        }
    }
}
