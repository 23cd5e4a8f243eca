/*
 * An Entity Framework Core migration for the PostgreSQL context that creates an OrgStructTemplates
 * table in the BusinessKit schema and links PropertyTemplates rows to it through a new optional
 * foreign key. Up adds the column and table before the constraint that joins them. Down undoes the
 * same steps in reverse dependency order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250325103238_AddOrgStructPropertyTemplate")]
    public partial class AddOrgStructPropertyTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing PropertyTemplates rows receive null and need no template to
            // exist when the migration runs.
            migrationBuilder.AddColumn<int>(
                name: "OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "integer",
                nullable: true);

            // Id is an identity-by-default column: PostgreSQL generates a value when none is
            // supplied but still accepts an explicit one.
            migrationBuilder.CreateTable(
                name: "OrgStructTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ShowIsAdditionalInfo = table.Column<bool>(type: "boolean", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrgStructTemplates", x => x.Id);
                });

            // Indexes the new foreign key column so looking up property templates by their
            // template stays indexed.
            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "OrgStructureTemplateId");

            // Supports queries that filter templates by TenantId.
            migrationBuilder.CreateIndex(
                name: "IX_OrgStructTemplates_TenantId",
                schema: "BusinessKit",
                table: "OrgStructTemplates",
                column: "TenantId");

            // No onDelete is given, so the default no-action rule applies and deleting a template
            // that is still referenced fails in the database.
            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_OrgStructTemplates_OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "OrgStructureTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "OrgStructTemplates",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint must go first, because dropping the table it points at would
            // otherwise fail.
            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_OrgStructTemplates_OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropTable(
                name: "OrgStructTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // Any stored template links are lost when this column is dropped on rollback.
            migrationBuilder.DropColumn(
                name: "OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");
        }
    }
}
