/*
 * Undoes the UpdateSecurityRules migration by dropping five tables from the BusinessKit schema,
 * which removes any rows they hold; the tables are not recreated and the data cannot be recovered
 * by this step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class UpdateSecurityRules : Migration
    {
        /// <summary>
        /// Runs when this migration is rolled back, and is expected to reverse its Up counterpart.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SecurityRulePermissions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "SecurityRuleResources",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserPermissionAccesses",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserResourceAccesses",
                schema: "BusinessKit");

            // Dropped last: if earlier tables hold foreign keys to it, PostgreSQL would refuse to
            // drop it first.
            migrationBuilder.DropTable(
                name: "SecurityRulesAccess",
                schema: "BusinessKit");
        }
    }
}
