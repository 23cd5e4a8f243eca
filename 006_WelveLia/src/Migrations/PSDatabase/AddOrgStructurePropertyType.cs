/*
 * Reshapes the BusinessKit schema so that DataSets and PropertyTemplates both point at a new
 * DataSetTemplate table, where DataSets previously pointed at PropertyTemplates. Up drops the old
 * DataSets foreign key, renames its column and index, adds a nullable link column to
 * PropertyTemplates, creates the new table, then adds both foreign keys. Down reverses these steps
 * in the opposite order and restores the original DataSets link. Each step depends on the one
 * before it, so the order of calls matters.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250225105323_AddOrgStructurePropertyType")]
    public partial class AddOrgStructurePropertyType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint targets PropertyTemplates, so it has to be dropped before the
            // renamed column can be pointed at DataSetTemplate.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_PropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSets");

            // The rename keeps the existing values in the column, so each row keeps its former
            // PropertyTemplates id under the new column name.
            migrationBuilder.RenameColumn(
                name: "PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                newName: "DataSetTemplateId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSets_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                newName: "IX_DataSets_DataSetTemplateId");

            // This column is nullable, so existing PropertyTemplates rows get null and satisfy the
            // foreign key added below without needing a DataSetTemplate row.
            migrationBuilder.AddColumn<int>(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "integer",
                nullable: true);

            // IdentityByDefaultColumn makes Id a PostgreSQL identity column that still accepts
            // explicitly supplied values. The table must exist before either foreign key can
            // reference it.
            migrationBuilder.CreateTable(
                name: "DataSetTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetTemplate", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetTemplateId");

            // Adding this constraint requires every non-null value in DataSets.DataSetTemplateId
            // to match an Id in DataSetTemplate. With NoAction, deleting a DataSetTemplate row
            // that is still referenced raises an error.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "DataSetTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetTemplate",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetTemplate",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both constraints referencing DataSetTemplate are dropped first, because PostgreSQL
            // will not drop a table that other tables still reference unless CASCADE is used.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropTable(
                name: "DataSetTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // Dropping this column discards any links from PropertyTemplates to DataSetTemplate.
            migrationBuilder.DropColumn(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // The column and index get their old names back before the foreign key is added,
            // because that key names PropertyTemplateId.
            migrationBuilder.RenameColumn(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                newName: "PropertyTemplateId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSets_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                newName: "IX_DataSets_PropertyTemplateId");

            // Adding this constraint requires each non-null PropertyTemplateId to match an
            // existing PropertyTemplates Id.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_PropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
