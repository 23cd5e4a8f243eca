/*
 * Entity Framework migration on the PSDatabaseContext schema that deletes stored access-rule
 * grants of one permission key, with an empty rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase {
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260908080200_RemoveCloudUserProfilePermission")]
    public partial class RemoveCloudUserProfilePermission : Migration {

        protected override void Up(MigrationBuilder migrationBuilder) {
            // Raw SQL removes every row carrying this key under any rule, and runs without error
            // when none match.
            migrationBuilder.Sql("""
DELETE FROM "BusinessKit"."AccessRulePermissions"
WHERE "PermissionKey" = 'permission.core.user-profile.module.view';
""");
        }

        /// <summary>
        /// Reverting this migration leaves the deleted rows absent.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
        }
    }
}
