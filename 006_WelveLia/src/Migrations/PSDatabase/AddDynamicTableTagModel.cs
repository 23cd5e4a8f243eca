/*
 * Moves the BusinessKit schema on PostgreSQL to a tag model for dynamic tables. Up drops the link
 * from property templates to node templates and several node template and level setting columns.
 * It then creates a tag table and a link table keyed by table id and tag id, and uses raw SQL to
 * create one required tag and attach it to each dynamic table whose IsRequired flag is true. Down
 * drops both new tables and re-adds the removed columns, index and foreign key, but restores none
 * of the dropped values or tag assignments.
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
    [Migration("20240212094659_AddDynamicTableTagModel")]
    public partial class AddDynamicTableTagModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key and index depend on NodeTemplateId, so they are removed before the
            // column itself; Down rebuilds them in the reverse order.
            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_NodeTemplates_NodeTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_NodeTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // Each DropColumn from here on discards the stored values, and Down adds the columns
            // back as NULL or with a constant default, so rolling back cannot recover the data.
            migrationBuilder.DropColumn(
                name: "NodeTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "Category",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "FunctionalType",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "Visible",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "Description",
                schema: "BusinessKit",
                table: "LevelSettings");

            // Id is an identity column generated by default, so the later raw INSERT can omit it
            // and read the generated value back through RETURNING.
            migrationBuilder.CreateTable(
                name: "DynamicTableTags",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTableTags", x => x.Id);
                });

            // The composite key rejects duplicate pairs, and links are deleted together with
            // their tag.
            migrationBuilder.CreateTable(
                name: "DynamicTableTagRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    DynamicTableId = table.Column<Guid>(type: "uuid", nullable: false),
                    DynamicTableTagId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTableTagRelationships", x => new { x.DynamicTableId, x.DynamicTableTagId });
                    table.ForeignKey(
                        name: "FK_DynamicTableTagRelationships_DynamicTableTags_DynamicTableT~",
                        column: x => x.DynamicTableTagId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTableTags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The composite key starts with DynamicTableId, so lookups and cascade deletes by tag
            // id alone rely on this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTagRelationships_DynamicTableTagId",
                schema: "BusinessKit",
                table: "DynamicTableTagRelationships",
                column: "DynamicTableTagId");

            // Tag names must be unique, so a second tag with the same name fails. PostgreSQL
            // treats NULLs as distinct here, so several unnamed tags can still coexist.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTags_Name",
                schema: "BusinessKit",
                table: "DynamicTableTags",
                column: "Name",
                unique: true);
            
            // Copies the ids of required dynamic tables into a helper table. In PostgreSQL, SELECT
            // INTO creates an ordinary table, and the quoted name with # is just its name. Passing
            // false keeps the statement inside the migration transaction. The next statement cross
            // joins these ids with the single new tag id. For three required tables it writes
            // three link rows, all pointing at the same tag. With none it still inserts the tag
            // but no links.
            migrationBuilder.Sql(@"SELECT ""Id"" INTO ""#TempTable"" FROM ""BusinessKit"".""DynamicTables"" WHERE ""IsRequired"" = true", false);

            // Вставляем новую запись 'Системные' в DynamicTableTags и получаем её ID
            // Затем создаем связи в DynamicTableTagRelationships для всех записей из #TempTable с новым ID тега
            migrationBuilder.Sql(@"
        WITH NewDynamicTableTag AS (
            INSERT INTO ""BusinessKit"".""DynamicTableTags"" (""Name"", ""IsRequired"")
            VALUES ('Системные', true)
            RETURNING ""Id""
        )
        INSERT INTO ""BusinessKit"".""DynamicTableTagRelationships"" (""DynamicTableId"", ""DynamicTableTagId"")
        SELECT t.""Id"", n.""Id"" FROM ""#TempTable"" t, NewDynamicTableTag n;
    ", false);
            // The helper table is dropped explicitly because it would otherwise stay in the
            // database after the migration.
            migrationBuilder.Sql(@"DROP TABLE ""#TempTable"";", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The link table goes first because its foreign key references DynamicTableTags; all
            // tag assignments, including the seeded required tag, are lost.
            migrationBuilder.DropTable(
                name: "DynamicTableTagRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicTableTags",
                schema: "BusinessKit");

            // Restored as nullable, so existing property templates come back with NULL and without
            // their former node template link.
            migrationBuilder.AddColumn<int>(
                name: "NodeTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Category",
                schema: "BusinessKit",
                table: "NodeTemplates",
                type: "text",
                nullable: true);

            // Existing rows get 0 here and false for Visible, not their former values.
            migrationBuilder.AddColumn<int>(
                name: "FunctionalType",
                schema: "BusinessKit",
                table: "NodeTemplates",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "Visible",
                schema: "BusinessKit",
                table: "NodeTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "Description",
                schema: "BusinessKit",
                table: "LevelSettings",
                type: "text",
                nullable: true);

            // The index and foreign key are rebuilt only after the column exists. NoAction means
            // deleting a node template is rejected while rows still point to it.
            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_NodeTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "NodeTemplateId");

            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_NodeTemplates_NodeTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "NodeTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "NodeTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
