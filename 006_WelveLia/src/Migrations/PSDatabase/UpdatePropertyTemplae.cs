/*
 * Entity Framework Core migration for PostgreSQL that adds a required flag and an optional parent
 * value-template link to property templates, and creates a ValueTemplate table whose rows belong
 * to a property template. Up adds the two columns first, then creates the new table and indexes,
 * and adds the link from PropertyTemplates to ValueTemplate last, because that key needs the
 * referenced table to exist. Down undoes the steps in reverse, dropping that key before the table
 * it points at.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240215060424_UpdatePropertyTemplae")]
    public partial class UpdatePropertyTemplae : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a default; every template already
            // in the table becomes not required.
            migrationBuilder.AddColumn<bool>(
                name: "IsRequired",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing property templates start with no parent value template, and
            // any template may stay unlinked.
            migrationBuilder.AddColumn<int>(
                name: "ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "integer",
                nullable: true);

            // The Id uses identity-by-default, so the database generates a value when an insert
            // omits one but still accepts an explicit Id.
            migrationBuilder.CreateTable(
                name: "ValueTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ValueTemplate", x => x.Id);
                    // With cascade, deleting a property template also deletes every value template
                    // that belongs to it.
                    table.ForeignKey(
                        name: "FK_ValueTemplate_PropertyTemplates_PropertyTemplateId",
                        column: x => x.PropertyTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both indexes cover foreign key columns, which speeds up joins and the lookups that
            // cascading deletes make.
            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "ParentValueTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_ValueTemplate_PropertyTemplateId",
                schema: "BusinessKit",
                table: "ValueTemplate",
                column: "PropertyTemplateId");

            // With cascade, deleting a value template deletes the property templates whose
            // ParentValueTemplateId points to it, and their own value templates follow through the
            // earlier key.
            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_ValueTemplate_ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "ParentValueTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "ValueTemplate",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This key must go before the table is dropped, because PostgreSQL will not drop a
            // table that a foreign key still references.
            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_ValueTemplate_ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // Dropping the table also removes its own primary key, foreign key and index.
            migrationBuilder.DropTable(
                name: "ValueTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "IsRequired",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // Once both columns are gone, PropertyTemplates has the same columns it had before Up
            // ran.
            migrationBuilder.DropColumn(
                name: "ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");
        }
    }
}
