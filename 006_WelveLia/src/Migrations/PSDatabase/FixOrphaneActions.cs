/*
 * An EF Core migration that deletes orphaned task-recorder rows and then rewires the event table's
 * link to action templates. Up runs raw SQL first, removing events, templates and actions that
 * hang off missing projects or templates. It then drops the old nullable link column on the event
 * table and puts a cascading foreign key on ActionTemplateId instead. It also adds a cascading key
 * from actions to projects. Down restores the old column and keys, but not the deleted rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260625082734_FixOrphaneActions")]
    public partial class FixOrphaneActions : Migration
    {
        /// <summary>
        /// The SQL must run before AddForeignKey, since the new keys cannot be created while rows
        /// point at missing parents. Rows go leaf-first: events, then templates, then actions. For
        /// example, if action A has a ProjectId that no project holds, template T has ActionId A,
        /// and event E has ActionTemplateId T, then the first DELETE removes E, the fourth removes
        /// T and the last removes A. The second DELETE catches events whose template id matches no
        /// template at all. A NULL ProjectId or ActionTemplateId makes NOT IN yield unknown, so
        /// those rows are kept.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            //Orphane links
            migrationBuilder.Sql(@"DELETE FROM ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" AS e
WHERE EXISTS
(SELECT 1 FROM ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" AS t
JOIN ""BusinessKit"".""TaskRecorderProjectActions"" AS a
	  ON t.""ActionId"" = a.""Id""
WHERE a.""ProjectId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjects"")
AND e.""ActionTemplateId"" = t.""Id"");

DELETE FROM ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent""
WHERE ""ActionTemplateId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjectActionsTemplates"");

DELETE FROM ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" AS e
WHERE EXISTS
(SELECT 1 FROM ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" AS t
JOIN ""BusinessKit"".""TaskRecorderProjectActions"" AS a
     ON t.""ActionId"" = a.""Id""
WHERE a.""ProjectId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjects"")
AND e.""ActionTemplateId"" = t.""Id"");
 
DELETE FROM ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" AS t
WHERE EXISTS
(SELECT 1 FROM ""BusinessKit"".""TaskRecorderProjectActions"" AS a
WHERE a.""ProjectId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjects"")
AND t.""ActionId"" = a.""Id"");
 
DELETE FROM ""BusinessKit"".""TaskRecorderProjectActions"" AS a
WHERE a.""ProjectId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjects"");");
            //--End of orphane links

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent");

            // The index on the old column is removed before that column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent");

            // Any values in this column are lost; Down adds it back with every row NULL.
            migrationBuilder.DropColumn(
                name: "TaskRecorderProjectActionTemplateId",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent");

            // Indexes ActionTemplateId, which becomes the foreign-key column below.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordProjectTaskTemplateEvent_ActionTemplateId",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent",
                column: "ActionTemplateId");

            // Backs the new ProjectId foreign key so lookups by project stay indexed.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectActions_ProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions",
                column: "ProjectId");

            // With Cascade, deleting a project now deletes its actions in the database.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectActions_TaskRecorderProjects_ProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions",
                column: "ProjectId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Reuses the constraint name dropped above, now on ActionTemplateId with Cascade, so
            // deleting a template deletes its events. This succeeds only because the SQL already
            // removed events pointing at missing templates.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent",
                column: "ActionTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectActionsTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Reverses only the schema changes; rows deleted by Up's SQL are not restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Keys are dropped before the indexes that back them.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjectActions_TaskRecorderProjects_ProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent");

            // Removes the ActionTemplateId index that Up created; the column itself stays.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecordProjectTaskTemplateEvent_ActionTemplateId",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjectActions_ProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions");

            // The column is nullable so existing event rows can take it with no value.
            migrationBuilder.AddColumn<Guid>(
                name: "TaskRecorderProjectActionTemplateId",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent",
                type: "uuid",
                nullable: true);

            // Restores the index under the same truncated name that Up dropped, so the two
            // directions stay symmetric.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent",
                column: "TaskRecorderProjectActionTemplateId");

            // NoAction here means deleting a template that an event still references through this
            // column is rejected rather than cascaded.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent",
                column: "TaskRecorderProjectActionTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectActionsTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
