/*
 * Extends the ai.IngestionJobs table with progress-tracking columns, a composite index and a
 * one-off backfill of Stage, using PostgreSQL column types. Up adds thirteen columns, creates the
 * index and then runs raw SQL that depends on the new Stage column already existing. Down reverses
 * this by dropping the index first and then every added column, which discards whatever values
 * those columns held.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260910153421_IngestionJobProgress")]
    public partial class IngestionJobProgress : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable counters need a default so that rows already in the table can be filled
            // when the NOT NULL column is added; each existing job starts at 0.
            migrationBuilder.AddColumn<long>(
                name: "BytesRead",
                schema: "ai",
                table: "IngestionJobs",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Nullable, so existing rows get NULL here rather than a number, unlike the
            // zero-defaulted counters.
            migrationBuilder.AddColumn<long>(
                name: "BytesTotal",
                schema: "ai",
                table: "IngestionJobs",
                type: "bigint",
                nullable: true);

            // Stored as the PostgreSQL uuid type; existing rows get NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "DiscoveryContextId",
                schema: "ai",
                table: "IngestionJobs",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "EventsWritten",
                schema: "ai",
                table: "IngestionJobs",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Maps DateTime to timestamp with time zone; existing rows get NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "ProgressUpdatedAt",
                schema: "ai",
                table: "IngestionJobs",
                type: "timestamp with time zone",
                nullable: true);

            // Stored as jsonb, so PostgreSQL checks that any value written is valid JSON.
            migrationBuilder.AddColumn<string>(
                name: "RequestJson",
                schema: "ai",
                table: "IngestionJobs",
                type: "jsonb",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "RowsParsed",
                schema: "ai",
                table: "IngestionJobs",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "RowsTotalEstimate",
                schema: "ai",
                table: "IngestionJobs",
                type: "bigint",
                nullable: true);

            // Uses a 32-bit integer, unlike the bigint counters around it, so its range is
            // smaller.
            migrationBuilder.AddColumn<int>(
                name: "SkippedRows",
                schema: "ai",
                table: "IngestionJobs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The maxLength matches character varying(128), so the database rejects values longer
            // than 128 characters.
            migrationBuilder.AddColumn<string>(
                name: "SpoolId",
                schema: "ai",
                table: "IngestionJobs",
                type: "character varying(128)",
                maxLength: 128,
                nullable: true);

            // Every existing row gets Stage 0 here; the UPDATE at the end of Up then overwrites it
            // for some rows.
            migrationBuilder.AddColumn<int>(
                name: "Stage",
                schema: "ai",
                table: "IngestionJobs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "StartedAt",
                schema: "ai",
                table: "IngestionJobs",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "WarningsJson",
                schema: "ai",
                table: "IngestionJobs",
                type: "jsonb",
                nullable: true);

            // Leading with Status lets this index serve filters on Status alone or on Status and
            // Source, with rows already ordered by CreatedAt within each pair; queries that skip
            // Status cannot use it as efficiently.
            migrationBuilder.CreateIndex(
                name: "IX_IngestionJobs_Status_Source_CreatedAt",
                schema: "ai",
                table: "IngestionJobs",
                columns: new[] { "Status", "Source", "CreatedAt" });

            // Must run after Stage has been added. Rows whose Status is 2, 3, 4 or 5 get Stage 5,
            // while all other rows keep the default 0. Identifiers are double-quoted because
            // PostgreSQL folds unquoted names to lowercase, which would not match these mixed-case
            // names.
            migrationBuilder.Sql(
                @"UPDATE ""ai"".""IngestionJobs"" SET ""Stage"" = 5 WHERE ""Status"" IN (2, 3, 4, 5);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before any column, the reverse of the order used in Up.
            migrationBuilder.DropIndex(
                name: "IX_IngestionJobs_Status_Source_CreatedAt",
                schema: "ai",
                table: "IngestionJobs");

            // Dropping these columns loses every recorded counter value, and dropping Stage also
            // loses the backfill, so running Up again cannot restore them.
            migrationBuilder.DropColumn(
                name: "BytesRead",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "BytesTotal",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "DiscoveryContextId",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "EventsWritten",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "ProgressUpdatedAt",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "RequestJson",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "RowsParsed",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "RowsTotalEstimate",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "SkippedRows",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "SpoolId",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "Stage",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "StartedAt",
                schema: "ai",
                table: "IngestionJobs");

            migrationBuilder.DropColumn(
                name: "WarningsJson",
                schema: "ai",
                table: "IngestionJobs");
        }
    }
}
