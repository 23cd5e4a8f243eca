/*
 * Adds the Completion and Embedding groups to the settings object of the Settings row with Key 10,
 * keeping any group already there; Down undoes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20260929081850_RestoreAiAssistantProviderSettings")]
public partial class RestoreAiAssistantProviderSettings : Migration
{

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each group is checked on its own, so one can be added while the other already exists.
        AddGroupIfMissing(migrationBuilder, "Completion", CompletionGroup);
        AddGroupIfMissing(migrationBuilder, "Embedding", EmbeddingGroup);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }

    private static void AddGroupIfMissing(MigrationBuilder migrationBuilder, string group, string json)
    {
        // Value is stored as text, so it is cast to jsonb for jsonb_set and back; rows whose
        // settings isn't an object are skipped.
        migrationBuilder.Sql(
            $"UPDATE \"BusinessKit\".\"Settings\"\r\nSET \"Value\" = jsonb_set(\"Value\"::jsonb, '{{settings,{group}}}', '{json}'::jsonb, true)::text\r\nWHERE \"Key\" = 10\r\n  AND jsonb_typeof(\"Value\"::jsonb -> 'settings') = 'object'\r\n  AND NOT jsonb_exists(\"Value\"::jsonb -> 'settings', '{group}');",
            suppressTransaction: false);
    }
}
