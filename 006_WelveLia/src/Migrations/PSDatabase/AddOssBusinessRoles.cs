/*
 * Entity Framework Core migration for PSDatabaseContext that adds two non-nullable boolean flags
 * in the BusinessKit schema, one on OrganizationalStructure and one on DataSets. Down drops
 * exactly the columns Up adds.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260325133415_AddOssBusinessRoles")]
    public partial class AddOssBusinessRoles : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value for a non-nullable column, so defaultValue false fills
            // them and lets the add succeed on populated tables.
            migrationBuilder.AddColumn<bool>(
                name: "IsBusinessRolesEnabled",
                table: "OrganizationalStructure",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsBusinessRoleRelatedTable",
                table: "DataSets",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored flag values; re-running Up brings the columns back as
            // false for every row.
            migrationBuilder.DropColumn(
                name: "IsBusinessRolesEnabled",
                table: "OrganizationalStructure",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "IsBusinessRoleRelatedTable",
                table: "DataSets",
                schema: "BusinessKit");
        }
    }
}
