/*
 * EF Core migration that makes regulation template names unique per tenant regardless of case: Up
 * first renames existing case-insensitive duplicates, then adds a unique expression index on
 * tenant and lowercased name, while Down drops only the index and leaves renamed rows as they are.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260713153124_RegulationTemplateUniqueNameIndex")]
    public partial class RegulationTemplateUniqueNameIndex : Migration
    {
        /// <summary>
        /// Used only by Down; Up writes the same index name literally, so both must change
        /// together.
        /// </summary>
        private const string UniqueIndexName = "IX_RegulationTemplates_TenantId_NameLower";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must run before the index is created, or creating it would fail on existing
            // duplicates; within each tenant and lowercased name, the earliest row by CreatedAt
            // then Id keeps its name, and later rows get the first 460 characters plus their Id,
            // so "Safety" and "safety" become "Safety" and "safety (42)".
            migrationBuilder.Sql(
                """
                WITH ranked AS (
                    SELECT "Id",
                           row_number() OVER (
                               PARTITION BY "TenantId", lower("Name")
                               ORDER BY "CreatedAt", "Id"
                           ) AS rn
                    FROM "BusinessKit"."RegulationTemplates"
                )
                UPDATE "BusinessKit"."RegulationTemplates" AS t
                SET "Name" = left(t."Name", 460) || ' (' || ranked."Id" || ')'
                FROM ranked
                WHERE t."Id" = ranked."Id" AND ranked.rn > 1;
                """);

            // The index is on lower("Name"), so case-only variants collide.
            migrationBuilder.Sql(
                """
                CREATE UNIQUE INDEX "IX_RegulationTemplates_TenantId_NameLower"
                ON "BusinessKit"."RegulationTemplates" ("TenantId", lower("Name"));
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets rollback succeed even when the index is absent.
            migrationBuilder.Sql($"DROP INDEX IF EXISTS \"BusinessKit\".\"{UniqueIndexName}\";");
        }
    }
}
