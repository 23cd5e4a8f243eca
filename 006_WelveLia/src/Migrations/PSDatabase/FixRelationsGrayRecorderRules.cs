/*
 * Moves the rule-to-project link from a single GrayRecorderRuleId column on TaskRecorderProjects
 * to a join table, so one project can hold many rules and one rule many projects. The migration
 * also recreates the TaskRecorders-to-rule foreign key with SetNull on delete. Up and Down mirror
 * each other, and each drops constraints before the columns or tables they depend on.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231212123940_FixRelationsGrayRecorderRules")]
    public partial class FixRelationsGrayRecorderRules : Migration
    {
        /// <summary>
        /// Drops the old link first, then builds the join table and re-adds the TaskRecorders key
        /// with its new delete behaviour.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped before the index and column, because the column cannot
            // be removed while a constraint still refers to it.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjects_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjects_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // Existing GrayRecorderRuleId values in this column are not copied into the new join
            // table, so project-to-rule links stored here are not carried over.
            migrationBuilder.DropColumn(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // Column types are "uuid", so this targets PostgreSQL, and the "~" in the key names
            // marks names cut to fit its identifier length limit.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each rule-project pair only once, and because
                    // GrayRecorderRuleId leads it, lookups by rule need no extra index.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorderProject", x => new { x.GrayRecorderRuleId, x.ProjectsId });
                    // Cascade on both sides means deleting a rule or a project removes only its
                    // join rows, not the rows on the other side.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_GrayRecorderRules_GrayR~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_TaskRecorderProjects_Pr~",
                        column: x => x.ProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ProjectsId is the second key column, so lookups by project would not use the primary
            // key and get their own index.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderRuleTaskRecorderProject_ProjectsId",
                schema: "BusinessKit",
                table: "GrayRecorderRuleTaskRecorderProject",
                column: "ProjectsId");

            // With SetNull, deleting a rule clears GrayRecorderRuleId on its task recorders
            // instead of blocking the delete.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <summary>
        /// Restores the single-column link. Pairs stored in the join table are lost when it is
        /// dropped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped here so it can be re-added at the end with NoAction, the behaviour it had
            // before Up ran.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropTable(
                name: "GrayRecorderRuleTaskRecorderProject",
                schema: "BusinessKit");

            // Nullable, so existing project rows can receive the column without a value.
            migrationBuilder.AddColumn<Guid>(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "GrayRecorderRuleId");

            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjects_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // With NoAction, deleting a rule still referenced by a task recorder fails.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
