/*
 * EF Core migration for the PSDatabaseContext schema that renames a stored access-rule resource
 * type in place, with no schema change: Up turns 'ProcessMaps' values into 'Spaces' and Down maps
 * them back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250515065855_AddE2eProcessesToAccessRule")]
public partial class AddE2eProcessesToAccessRule : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Runs inside the migration's transaction, so a failure rolls back with the migration
        // record.
        migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""AccessRuleResources"" 
    SET ""AccessRuleResourceType"" = 'Spaces' 
    WHERE ""AccessRuleResourceType"" = 'ProcessMaps'", suppressTransaction: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Matches every 'Spaces' row, including any that existed before Up ran.
        migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""AccessRuleResources"" 
    SET ""AccessRuleResourceType"" = 'ProcessMaps' 
    WHERE ""AccessRuleResourceType"" = 'Spaces'", suppressTransaction: false);
    }
}
