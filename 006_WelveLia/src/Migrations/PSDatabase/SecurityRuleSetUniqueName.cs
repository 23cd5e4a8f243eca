/*
 * Adds a unique index on Name in the BusinessKit.SecurityRulesAccess table for PSDatabaseContext,
 * and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250405143121_SecurityRuleSetUniqueName")]
public partial class SecurityRuleSetUniqueName : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the index is unique, applying it fails if existing rows already share a Name,
        // and afterwards the database rejects writes that duplicate one.
        migrationBuilder.CreateIndex(
            name: "IX_SecurityRulesAccess_Name",
            table: "SecurityRulesAccess",
            column: "Name",
            schema: "BusinessKit",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index name and schema must match those in Up.
        migrationBuilder.DropIndex(
            name: "IX_SecurityRulesAccess_Name",
            table: "SecurityRulesAccess",
            schema: "BusinessKit");
    }
}
