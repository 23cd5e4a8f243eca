/*
 * Adds a PostgreSQL join table linking gray recorder rules to task recorders many-to-many, with
 * one row per linked pair of Guid ids. Each row references both parent tables in the BusinessKit
 * schema, and deleting either parent removes its link rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddManyToManyToGrayRecorderRule : Migration
    {

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both key columns are non-null uuids, so every row must name one rule and one
            // recorder.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorder",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each rule-recorder pair appear at most once, so
                    // inserting the same pair twice fails.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorder", x => new { x.GrayRecorderRuleId, x.RecordersId });
                    // The constraint name ends in a tilde because EF Core shortened it to fit
                    // PostgreSQL's identifier length limit.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_GrayRecorderRules_GrayRecorder~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a task recorder removes only its link rows, and the rules
                    // themselves stay.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
