/*
 * Moves the PostgreSQL schema "BusinessKit" forward by adding calendar-sync columns to
 * TaskRecorders and TaskRecorderAbsences, and moves it back again. Up drops the single-column
 * index on TaskRecorderAbsences.TaskRecorderId, adds six columns, then builds a unique filtered
 * index over TaskRecorderId and ExternalUid. Down runs the same steps in reverse order, so each
 * method leaves the schema as the other found it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260304090323_AddSyncCalendarToTaskRecorder")]
    public partial class AddSyncCalendarToTaskRecorder : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old index is removed before the new composite index with the same leading column
            // is created, and Down puts it back as its last step.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderAbsences_TaskRecorderId",
                table: "TaskRecorderAbsences",
                schema: "BusinessKit");

            // A nullable column needs no default: rows already in the table get null, so this
            // addition succeeds on a populated table.
            migrationBuilder.AddColumn<string>(
                name: "ExternalCalendarUrl",
                table: "TaskRecorders",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<DateTime>(
                name: "LastSynced",
                table: "TaskRecorders",
                type: "timestamp with time zone",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<string>(
                name: "ExternalUid",
                table: "TaskRecorderAbsences",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            // Because this column is non-null, it needs a default so that existing absence rows
            // can be filled in, and each of those rows gets false.
            migrationBuilder.AddColumn<bool>(
                name: "IsRecurring",
                table: "TaskRecorderAbsences",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<string>(
                name: "RecurrenceRule",
                table: "TaskRecorderAbsences",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<int>(
                name: "Sequence",
                table: "TaskRecorderAbsences",
                type: "integer",
                nullable: true,
                schema: "BusinessKit");

            // The filter limits uniqueness to rows that have an ExternalUid. For one
            // TaskRecorderId, two rows with ExternalUid "x" are rejected, but any number of rows
            // with a null ExternalUid are allowed. The identifier is double-quoted so that
            // PostgreSQL keeps its mixed case instead of folding it to lowercase.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderAbsences_TaskRecorderId_ExternalUid",
                table: "TaskRecorderAbsences",
                columns: new[] { "TaskRecorderId", "ExternalUid" },
                unique: true,
                schema: "BusinessKit",
                filter: "\"ExternalUid\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The composite index is dropped first because it is built on ExternalUid, which is
            // removed below.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderAbsences_TaskRecorderId_ExternalUid",
                table: "TaskRecorderAbsences",
                schema: "BusinessKit");

            // Dropping these columns discards any values stored in them, so a rollback does not
            // keep that data.
            migrationBuilder.DropColumn(
                name: "ExternalCalendarUrl",
                table: "TaskRecorders",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastSynced",
                table: "TaskRecorders",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "ExternalUid",
                table: "TaskRecorderAbsences",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "IsRecurring",
                table: "TaskRecorderAbsences",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "RecurrenceRule",
                table: "TaskRecorderAbsences",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "Sequence",
                table: "TaskRecorderAbsences",
                schema: "BusinessKit");

            // Restores the plain TaskRecorderId index, without uniqueness or a filter, as it was
            // before Up ran.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderAbsences_TaskRecorderId",
                table: "TaskRecorderAbsences",
                column: "TaskRecorderId",
                schema: "BusinessKit");
        }
    }
}
