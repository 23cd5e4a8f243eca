/*
 * Moves the BusinessKit schema to a layout with gray recorder logs. It renames the
 * TaskRecordProjectLogId column of the existing log node and event tables to SourceLogId, adds an
 * IsGrayRecord flag to TaskRecords, and creates the GrayRecorderLogs, GrayRecorderLogEvents and
 * GrayRecorderLogNodes tables. Up runs in a fixed order: drop two foreign keys, rename the columns
 * and indexes, add the flag, create the new tables parent-first, index their foreign-key columns,
 * then re-create the dropped keys on the renamed columns. EF Core ties the migration to
 * PSDatabaseContext through the DbContext attribute, and the timestamped id in the Migration
 * attribute places it among that context's other migrations.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230831144008_GrayRecorderLogs")]
    public partial class GrayRecorderLogs : Migration
    {
        /// <summary>
        /// Later steps depend on earlier ones. GrayRecorderLogs is created before the two tables
        /// whose foreign keys point at it, and GrayRecorderLogEvents is created before
        /// GrayRecorderLogNodes, because a foreign key cannot point at a table that does not exist
        /// yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drop existing FKs that reference renamed columns
            migrationBuilder.DropForeignKey("FK_TaskRecorderProjectLogEvents_TaskRecorderProjectLogs_TaskRe~",
                "TaskRecorderProjectLogEvents", schema: "BusinessKit");

            // The name given must match the constraint as it exists in the database, character for
            // character, or the drop fails. Both dropped keys are re-created at the end of Up
            // under names built from SourceLogId, with cascade delete.
            migrationBuilder.DropForeignKey("FK_TaskRecorderProjectLogNodes_TaskRecorderProjectLogs_TaskRec~",
                "TaskRecorderProjectLogNodes", schema: "BusinessKit");

            // Rename columns on existing log node/event tables
            migrationBuilder.RenameColumn(
                table: "TaskRecorderProjectLogNodes",
                name: "TaskRecordProjectLogId",
                newName: "SourceLogId",
                schema: "BusinessKit");

            // Renaming the index along with the column keeps its name in step with the column it
            // covers. The index and its contents stay in place, and only the name changes.
            migrationBuilder.RenameIndex(
                name: "IX_TaskRecorderProjectLogNodes_TaskRecordProjectLogId",
                newName: "IX_TaskRecorderProjectLogNodes_SourceLogId",
                table: "TaskRecorderProjectLogNodes",
                schema: "BusinessKit");

            // Same rename as on the node table, so that events and nodes both reach their parent
            // log through a column named SourceLogId.
            migrationBuilder.RenameColumn(
                table: "TaskRecorderProjectLogEvents",
                name: "TaskRecordProjectLogId",
                newName: "SourceLogId",
                schema: "BusinessKit");

            // Keeps the events index name in step with the renamed column, as done for the node
            // table above.
            migrationBuilder.RenameIndex(
                name: "IX_TaskRecorderProjectLogEvents_TaskRecordProjectLogId",
                newName: "IX_TaskRecorderProjectLogEvents_SourceLogId",
                table: "TaskRecorderProjectLogEvents",
                schema: "BusinessKit");

            // Add IsGrayRecord to TaskRecords
            migrationBuilder.AddColumn<bool>(
                name: "IsGrayRecord",
                schema: "BusinessKit",
                table: "TaskRecords",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Create the three newly-needed tables
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id             = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt      = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LogDuration    = table.Column<TimeSpan>(type: "interval", nullable: false),
                    TaskRecordId   = table.Column<Guid>(type: "uuid", nullable: false),
                    RecorderId     = table.Column<int>(type: "integer", nullable: true),
                    SourceRecordId = table.Column<int>(type: "integer", nullable: false),
                    IsMarked       = table.Column<bool>(type: "boolean", nullable: false),
                },
                constraints: table =>
                {
                    // Id is a uuid with no default in this table definition, so each row's key has
                    // to be supplied on insert.
                    table.PrimaryKey("PK_GrayRecorderLogs", x => x.Id);
                    // RecorderId is nullable, so a gray log can exist without a recorder. No
                    // delete action is given, so a TaskRecorders row cannot be deleted while a log
                    // still references it.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogs_TaskRecorders_RecorderId",
                        column: x => x.RecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id");
                });

            // Created after GrayRecorderLogs and before GrayRecorderLogNodes, because its rows
            // point to the former and the latter's rows point to it.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogEvents",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id                = table.Column<Guid>(type: "uuid", nullable: false),
                    Type              = table.Column<string>(type: "text", nullable: true),
                    EventId           = table.Column<int>(type: "integer", nullable: false),
                    EventTime         = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Info              = table.Column<string>(type: "text", nullable: true),
                    TargetName        = table.Column<string>(type: "text", nullable: true),
                    MarkedEventNodeId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceLogId       = table.Column<Guid>(type: "uuid", nullable: false),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrayRecorderLogEvents", x => x.Id);
                    // Cascade delete means that removing a GrayRecorderLogs row also removes every
                    // event whose SourceLogId holds that row's Id.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogEvents_GrayRecorderLogs_SourceLogId",
                        column: x => x.SourceLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every node belongs to exactly one gray log through the required SourceLogId. The
            // event, action and template links are nullable, so a node may carry any of them or
            // none. StartTaskNodeId and EndTaskNodeId get no foreign key here.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogNodes",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id               = table.Column<Guid>(type: "uuid", nullable: false),
                    NodeType         = table.Column<int>(type: "integer", nullable: false),
                    ActionId         = table.Column<Guid>(type: "uuid", nullable: true),
                    ActionTemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    StartTaskNodeId  = table.Column<Guid>(type: "uuid", nullable: true),
                    EndTaskNodeId    = table.Column<Guid>(type: "uuid", nullable: true),
                    EventId          = table.Column<Guid>(type: "uuid", nullable: true),
                    EventTime        = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SourceLogId      = table.Column<Guid>(type: "uuid", nullable: false),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrayRecorderLogNodes", x => x.Id);
                    // EventId is nullable and has no delete action, so an event cannot be deleted
                    // while a node still points to it.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogNodes_GrayRecorderLogEvents_EventId",
                        column: x => x.EventId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogEvents",
                        principalColumn: "Id");
                    // Cascades like the events table, so deleting a gray log removes its nodes
                    // directly through SourceLogId rather than by way of their events.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogNodes_GrayRecorderLogs_SourceLogId",
                        column: x => x.SourceLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // ActionTemplateId is an optional link into the existing action template
                    // table. With no delete action, a template cannot be deleted while a node
                    // references it.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogNodes_TaskRecorderProjectActionsTemplates_Ac~",
                        column: x => x.ActionTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectActionsTemplates",
                        principalColumn: "Id");
                    // Kept separate from the template link above, so a node may reference a
                    // concrete action, a template, both or neither, since both columns are
                    // nullable.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogNodes_TaskRecorderProjectActions_ActionId",
                        column: x => x.ActionId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectActions",
                        principalColumn: "Id");
                });

            // PostgreSQL does not index foreign-key columns on its own. Each foreign-key column of
            // the new tables therefore gets an index here, which serves joins from a log to its
            // children and the row lookups that cascade deletes perform.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogEvents_SourceLogId",
                schema: "BusinessKit",
                table: "GrayRecorderLogEvents",
                column: "SourceLogId");

            // Lets the database find the nodes that reference an action, as it must when an action
            // row is deleted, without scanning the whole node table.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogNodes_ActionId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                column: "ActionId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogNodes_ActionTemplateId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                column: "ActionTemplateId");

            // Lets the database find the nodes tied to an event, for example when that event is
            // deleted, without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogNodes_EventId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                column: "EventId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogNodes_SourceLogId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                column: "SourceLogId");

            // Indexes the nullable RecorderId so that the logs of one recorder can be found
            // without scanning every gray log.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogs_RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                column: "RecorderId");

            // Re-add FKs on the renamed columns of the log node/event tables
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectLogEvents_TaskRecorderProjectLogs_Source~",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                column: "SourceLogId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectLogs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restores the node table's link to TaskRecorderProjectLogs on the renamed column.
            // Together with the events key above, deleting a project log removes both its nodes
            // and its events.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectLogs_SourceL~",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "SourceLogId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectLogs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
