/*
 * Schema migration for PSDatabaseContext that adds a required boolean IsInheritance column to
 * BusinessKit.PropertyTemplates in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250327025718_IsInheritanceToPropTemplate")]
    public partial class IsInheritanceToPropTemplate : Migration
    {
        /// <summary>
        /// The false default fills existing rows, so the column can be non-nullable without failing
        /// on a table that already holds data.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Add the "IsInheritance" column to the "PropertyTemplates" table (in the "BusinessKit" schema).
            migrationBuilder.AddColumn<bool>(
                name: "IsInheritance",
                table: "PropertyTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                schema: "BusinessKit");
        }

        /// <summary>
        /// Dropping the column discards its stored values, and running Up again recreates it with
        /// every row false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Remove the "IsInheritance" column from "PropertyTemplates" on rollback.
            migrationBuilder.DropColumn(
                name: "IsInheritance",
                table: "PropertyTemplates",
                schema: "BusinessKit");
        }
    }
}
