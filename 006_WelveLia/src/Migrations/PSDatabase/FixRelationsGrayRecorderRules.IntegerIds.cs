/*
 * Creates a join table that links rules in GrayRecorderRules to projects in TaskRecorderProjects
 * as a many-to-many relation, with one row per linked pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class FixRelationsGrayRecorderRules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No schema is passed for this table, although both tables it references live in the
            // "BusinessKit" schema.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorderProject",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<int>(type: "integer", nullable: false),
                    ProjectsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key over both ids lets each rule–project pair appear only
                    // once, so inserting the same link again fails.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorderProject", x => new { x.GrayRecorderRuleId, x.ProjectsId });
                    // Cascade means deleting a rule also deletes its link rows; the projects
                    // themselves stay.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_GrayRecorderRules_GrayR~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Likewise, deleting a project removes only its link rows, leaving the rules
                    // in place.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_TaskRecorderProjects_Pr~",
                        column: x => x.ProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
