/*
 * Moves the nullable text column OcelConfigFingerprint in the ai schema from BusinessProcesses to
 * IngestionJobs, and Down moves it back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260715225725_MoveOcelConfigFingerprintToIngestionJob")]
    public partial class MoveOcelConfigFingerprintToIngestionJob : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored fingerprint, because nothing copies the
            // values to IngestionJobs first.
            migrationBuilder.DropColumn(
                name: "OcelConfigFingerprint",
                schema: "ai",
                table: "BusinessProcesses");

            // The column is nullable, so existing ingestion job rows get null and need no default.
            migrationBuilder.AddColumn<string>(
                name: "OcelConfigFingerprint",
                schema: "ai",
                table: "IngestionJobs",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses any fingerprints written to ingestion jobs.
            migrationBuilder.DropColumn(
                name: "OcelConfigFingerprint",
                schema: "ai",
                table: "IngestionJobs");

            // The restored column starts as null for every business process.
            migrationBuilder.AddColumn<string>(
                name: "OcelConfigFingerprint",
                schema: "ai",
                table: "BusinessProcesses",
                type: "text",
                nullable: true);
        }
    }
}
