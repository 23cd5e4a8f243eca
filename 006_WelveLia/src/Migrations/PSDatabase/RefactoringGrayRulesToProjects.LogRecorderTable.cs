/*
 * Adds a join table that links gray recorder log rows to task recorder rows in a many-to-many
 * relation when the migration is applied. Both foreign keys point at tables in the BusinessKit
 * schema, so those tables must exist before this step runs.
 */
using System;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class RefactoringGrayRulesToProjects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike its principal tables, this table is given no schema argument, so it is
            // created in the default schema.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogTaskRecorder",
                columns: table => new
                {
                    GrayRecorderLogId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each log and recorder pair appear only once.
                    table.PrimaryKey("PK_GrayRecorderLogTaskRecorder", x => new { x.GrayRecorderLogId, x.RecordersId });
                    // The name is cut to 63 characters, PostgreSQL's identifier limit. Deleting a
                    // log cascades to its link rows.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_GrayRecorderLogs_GrayRecorderLo~",
                        column: x => x.GrayRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a task recorder likewise removes only its link rows, not the logs.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
