/*
 * Moves the BusinessKit schema of the PSDatabaseContext database forward and back. Up adds summary
 * and pin columns to AiSessions and content-type, block and tool-call columns to
 * AiSessionMessages. It also replaces the SessionId index with a SessionId plus CreatedOn index,
 * then edits WorkingPrograms rows with raw SQL. Down undoes the data edits first, then drops the
 * composite index and the columns, and restores the old index last.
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
    [Migration("20260528070649_ConsolidateFeatureBranchSchema")]
    public partial class ConsolidateFeatureBranchSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The SessionId-only index is dropped before the composite index is built below. That
            // index leads with SessionId, so it can still serve lookups by session and can also
            // order a session's messages by CreatedOn.
            migrationBuilder.DropIndex(
                name: "IX_AiSessionMessages_SessionId",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            migrationBuilder.AddColumn<string>(
                name: "ConversationSummary",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "text",
                nullable: true);

            // The column is NOT NULL, so existing session rows need a value when it is added, and
            // each one gets false.
            migrationBuilder.AddColumn<bool>(
                name: "IsPinned",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "PinnedOn",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SummaryUpToMessageId",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BlocksJson",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                type: "text",
                nullable: true);

            // Existing message rows are filled with 'Text' because the column is NOT NULL, and
            // later values are limited to 50 characters.
            migrationBuilder.AddColumn<string>(
                name: "ContentType",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                type: "character varying(50)",
                maxLength: 50,
                nullable: false,
                defaultValue: "Text");

            migrationBuilder.AddColumn<string>(
                name: "ToolCallId",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ToolName",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Down drops this index by the same name, so the name must stay in step with the
            // DropIndex call there.
            migrationBuilder.CreateIndex(
                name: "IX_AiSessionMessages_SessionId_CreatedOn",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                columns: new[] { "SessionId", "CreatedOn" });
            
            // Only the explorer row that still carries the earlier Name is matched, so a row that
            // was already renamed is left alone. IsUrl is set to false on the matched row.
            migrationBuilder.Sql(@"
                UPDATE ""BusinessKit"".""WorkingPrograms""
                SET ""Name"" = 'Проводник',
                    ""IsUrl"" = false
                WHERE ""ProcessName"" = 'explorer'
                  AND ""Name"" = 'Браузер';
            ");

            // Inserts one row for each browser process in the inline VALUES list. NOT EXISTS
            // compares only ProcessName, so a process already in the table is skipped whatever its
            // Name is, and no duplicate is created. CreationDate takes now() converted to UTC,
            // which PostgreSQL returns as a timestamp without time zone.
            migrationBuilder.Sql(@"
                INSERT INTO ""BusinessKit"".""WorkingPrograms""
                    (""ProcessName"", ""Name"", ""Description"", ""IsUrl"", ""ProgramSearchOption"", ""CreationDate"")
                SELECT source.""ProcessName"", source.""Name"", source.""Description"", source.""IsUrl"",
                       source.""ProgramSearchOption"", now() AT TIME ZONE 'UTC'
                FROM (VALUES
                    ('chrome',          'Браузер', 'Google Chrome',   true, 0),
                    ('msedge',          'Браузер', 'Microsoft Edge',  true, 0),
                    ('firefox',         'Браузер', 'Mozilla Firefox', true, 0),
                    ('yandex_browser',  'Браузер', 'Яндекс Браузер',  true, 0)
                ) AS source(""ProcessName"", ""Name"", ""Description"", ""IsUrl"", ""ProgramSearchOption"")
                WHERE NOT EXISTS (
                    SELECT 1 FROM ""BusinessKit"".""WorkingPrograms"" existing
                    WHERE existing.""ProcessName"" = source.""ProcessName""
                );
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Gives back the earlier Name only to an explorer row that holds the Name set in Up.
            // IsUrl is written as false, so its value before Up is not restored.
            migrationBuilder.Sql(@"
                UPDATE ""BusinessKit"".""WorkingPrograms""
                SET ""Name"" = 'Браузер',
                    ""IsUrl"" = false
                WHERE ""ProcessName"" = 'explorer'
                  AND ""Name"" = 'Проводник';
            ");

            // Deletes rows for the four seeded process names, but only where Name still matches
            // the seeded value. Rows for those processes that have any other Name stay in the
            // table.
            migrationBuilder.Sql(@"
                DELETE FROM ""BusinessKit"".""WorkingPrograms""
                WHERE ""ProcessName"" IN ('chrome', 'msedge', 'firefox', 'yandex_browser')
                  AND ""Name"" = 'Браузер';
            ");

            // The composite index is dropped before the columns, and the data statements above run
            // before any schema change.
            migrationBuilder.DropIndex(
                name: "IX_AiSessionMessages_SessionId_CreatedOn",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            migrationBuilder.DropColumn(
                name: "ConversationSummary",
                schema: "BusinessKit",
                table: "AiSessions");

            migrationBuilder.DropColumn(
                name: "IsPinned",
                schema: "BusinessKit",
                table: "AiSessions");

            migrationBuilder.DropColumn(
                name: "PinnedOn",
                schema: "BusinessKit",
                table: "AiSessions");

            migrationBuilder.DropColumn(
                name: "SummaryUpToMessageId",
                schema: "BusinessKit",
                table: "AiSessions");

            migrationBuilder.DropColumn(
                name: "BlocksJson",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            migrationBuilder.DropColumn(
                name: "ContentType",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            migrationBuilder.DropColumn(
                name: "ToolCallId",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            migrationBuilder.DropColumn(
                name: "ToolName",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            // Rebuilds the SessionId-only index last, once the composite index that replaced it in
            // Up is gone.
            migrationBuilder.CreateIndex(
                name: "IX_AiSessionMessages_SessionId",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                column: "SessionId");
        }
    }
}
