/*
 * Migration that replaces the tenant-scoped, case-insensitive unique index on regulation template
 * names with one that spans all tenants. Up drops the old index, renames case-insensitive
 * duplicates, then builds the new index; the renaming must come first or the unique index creation
 * fails. Down swaps the indexes back but leaves renamed names as they are.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(Infrastructure.Persistence.Context.PSDatabaseContext))]
[Migration("20260908112530_RestoreRegulationTemplateUniqueNameIndex")]
public partial class RestoreRegulationTemplateUniqueNameIndex : Migration
{

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            $"DROP INDEX IF EXISTS \"BusinessKit\".\"{OldIndexName}\";",
            suppressTransaction: false);

        // Rows sharing lower("Name") are ranked by CreatedAt, then Id; rank 1 keeps its name and
        // later ones get " (Id)" appended to their first 460 characters, so "Safety" and a newer
        // "SAFETY" leave "SAFETY" renamed with its Id.
        migrationBuilder.Sql("""
            WITH ranked AS (
                SELECT "Id",
                       row_number() OVER (
                           PARTITION BY lower("Name")
                           ORDER BY "CreatedAt", "Id"
                       ) AS rn
                FROM "BusinessKit"."RegulationTemplates"
            )
            UPDATE "BusinessKit"."RegulationTemplates" AS t
            SET "Name" = left(t."Name", 460) || ' (' || ranked."Id" || ')'
            FROM ranked
            WHERE t."Id" = ranked."Id" AND ranked.rn > 1;
            """, suppressTransaction: false);

        // Indexing lower("Name") makes "Safety" and "SAFETY" count as the same name.
        migrationBuilder.Sql(
            $"""
            CREATE UNIQUE INDEX "{IndexName}"
            ON "BusinessKit"."RegulationTemplates" (lower("Name"));
            """,
            suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            $"DROP INDEX IF EXISTS \"BusinessKit\".\"{IndexName}\";",
            suppressTransaction: false);

        // Pairing TenantId with lower("Name") lets separate tenants reuse a name again.
        migrationBuilder.Sql(
            $"""
            CREATE UNIQUE INDEX IF NOT EXISTS "{OldIndexName}"
            ON "BusinessKit"."RegulationTemplates" ("TenantId", lower("Name"));
            """,
            suppressTransaction: false);
    }
}
