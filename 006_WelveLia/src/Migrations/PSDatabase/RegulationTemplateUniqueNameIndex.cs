/*
 * Adds a case-insensitive unique index on regulation template names per tenant, and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
[Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260713153124_RegulationTemplateUniqueNameIndex")]
public partial class RegulationTemplateUniqueNameIndex : Migration
{
    /// <summary>
    /// Shared by Up and Down and left unquoted in both, so the drop targets the same name the
    /// create produced.
    /// </summary>
    private const string UniqueIndexName = "IX_RegulationTemplates_TenantId_NameLower";

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Indexing lower("Name") makes "Rules" and "rules" in one tenant collide, while other
        // tenants may reuse either. The statement runs outside the migration transaction.
        migrationBuilder.Sql(
            $"CREATE UNIQUE INDEX {UniqueIndexName} " +
            $"ON \"BusinessKit\".\"RegulationTemplates\" (\"TenantId\", lower(\"Name\"));",
            suppressTransaction: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets rollback succeed even when the index is absent.
        migrationBuilder.Sql($"DROP INDEX IF EXISTS \"BusinessKit\".{UniqueIndexName};");
    }
}
