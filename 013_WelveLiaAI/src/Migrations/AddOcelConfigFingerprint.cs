/*
 * Adds a nullable text column, OcelConfigFingerprint, to the ai.BusinessProcesses table when
 * migrating up and drops it when migrating down; the attributes tie this migration to AiDbContext
 * under its timestamped identifier.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations;

[DbContext(typeof(AiDbContext))]
[Migration("20260701000000_AddOcelConfigFingerprint")]
public partial class AddOcelConfigFingerprint : Migration
{
    /// <summary>
    /// Empty constructor; it sets no state.
    /// </summary>
    public AddOcelConfigFingerprint() { }

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // MoveOcelConfigFingerprintToIngestionJob later moves this column to IngestionJobs.
        migrationBuilder.AddColumn<string>(
            name: "OcelConfigFingerprint",
            schema: "ai",
            table: "BusinessProcesses",
            type: "text",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverses Up by the same name, schema and table; any fingerprint values stored in the
        // column are lost.
        migrationBuilder.DropColumn(
            name: "OcelConfigFingerprint",
            schema: "ai",
            table: "BusinessProcesses");
    }
}
