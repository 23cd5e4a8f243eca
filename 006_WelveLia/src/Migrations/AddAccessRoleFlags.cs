/*
 * EF Core migration that adds a required integer Role column to BusinessKit.AccessRuleResources in
 * Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250707081519_AddAccessRoleFlags")]
    public partial class AddAccessRoleFlags : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of 1 is what every existing row receives
            // when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "Role",
                table: "AccessRuleResources",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 1);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column along with any Role values stored in it.
            migrationBuilder.DropColumn(
                name: "Role",
                table: "AccessRuleResources",
                schema: "BusinessKit");
        }
    }
}
