/*
 * Adds a required boolean IsPublic column to the PropertyTemplates, Nodes and DynamicTables tables
 * of the BusinessKit schema for the PSDatabaseContext model, and Down drops the same three
 * columns. Up and Down mirror each other column for column, so a rollback returns these tables to
 * their prior shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240419154413_UpdateSecurityRule")]
    public partial class UpdateSecurityRule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default is what lets a non-nullable column be added to a table that
            // already has rows; each existing row starts out not public.
            migrationBuilder.AddColumn<bool>(
                 "IsPublic",
                 "PropertyTemplates",
                 "boolean",
                 schema: "BusinessKit",
                 defaultValue: false,
                 nullable: false);

            migrationBuilder.AddColumn<bool>(
                 "IsPublic",
                 "Nodes",
                 "boolean",
                 schema: "BusinessKit",
                 defaultValue: false,
                 nullable: false);

            migrationBuilder.AddColumn<bool>(
                 "IsPublic",
                 "DynamicTables",
                 "boolean",
                 schema: "BusinessKit",
                 defaultValue: false,
                 nullable: false);

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any IsPublic values stored since Up ran.
            migrationBuilder.DropColumn(
                 "IsPublic",
                 "PropertyTemplates",
                 "BusinessKit");

            migrationBuilder.DropColumn(
                 "IsPublic",
                 "Nodes",
                 "BusinessKit");

            migrationBuilder.DropColumn(
                 "IsPublic",
                 "DynamicTables",
                 "BusinessKit");
        }
    }
}
