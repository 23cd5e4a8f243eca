using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddSecurityRules : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AccessRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "SecurityRules",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "OwnerId",
                schema: "BusinessKit",
                table: "DynamicTables");
        }
    }
}
