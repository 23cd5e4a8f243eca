/*
 * Changes the PostgreSQL BusinessKit schema. Up creates two link tables, each keyed by a pair of
 * uuid columns that both reference parent tables with cascading deletes, then indexes each table's
 * second key column. Down drops both link tables and adds a nullable ColumnId reference from
 * DynamicTableTags to Columns. The parent tables named in the foreign keys must already exist when
 * Up runs.
 */
#pragma warning disable CS0612  
#pragma warning disable CA1510
#pragma warning disable CA1861

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddDynamicTableTagModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row links one dynamic table to one tag, and both ids are required.
            migrationBuilder.CreateTable(
                name: "DynamicTableTagRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    DynamicTableId = table.Column<Guid>(type: "uuid", nullable: false),
                    DynamicTableTagId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same table and tag pair from being stored twice,
                    // and because DynamicTableId comes first it also serves lookups by table.
                    table.PrimaryKey("PK_DynamicTableTagRelationships", x => new { x.DynamicTableId, x.DynamicTableTagId });
                    // The constraint name ends in a tilde because it is shortened to fit
                    // PostgreSQL's 63-character identifier limit. Deleting a tag removes its link
                    // rows.
                    table.ForeignKey(
                        name: "FK_DynamicTableTagRelationships_DynamicTableTags_DynamicTableT~",
                        column: x => x.DynamicTableTagId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTableTags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a dynamic table likewise removes all of its tag links.
                    table.ForeignKey(
                        name: "FK_DynamicTableTagRelationships_DynamicTables_DynamicTableId",
                        column: x => x.DynamicTableId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Link table pairing level settings with node templates, built the same way as the tag
            // links.
            migrationBuilder.CreateTable(
                name: "LevelSettingNodeTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    LevelSettingsId = table.Column<Guid>(type: "uuid", nullable: false),
                    NodeTemplatesId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LevelSettingNodeTemplate", x => new { x.LevelSettingsId, x.NodeTemplatesId });
                    table.ForeignKey(
                        name: "FK_LevelSettingNodeTemplate_LevelSettings_LevelSettingsId",
                        column: x => x.LevelSettingsId,
                        principalSchema: "BusinessKit",
                        principalTable: "LevelSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a row in NodeTemplates removes every link that points to it.
                    table.ForeignKey(
                        name: "FK_LevelSettingNodeTemplate_NodeTemplates_NodeTemplatesId",
                        column: x => x.NodeTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "NodeTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key's leading column is LevelSettingsId, so lookups and cascade deletes
            // by node template can't use it, and this column gets its own index.
            migrationBuilder.CreateIndex(
                name: "IX_LevelSettingNodeTemplate_NodeTemplatesId",
                schema: "BusinessKit",
                table: "LevelSettingNodeTemplate",
                column: "NodeTemplatesId");

            // The same applies to the tag id, the second column of its key.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTagRelationships_DynamicTableTagId",
                schema: "BusinessKit",
                table: "DynamicTableTagRelationships",
                column: "DynamicTableTagId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a link table also drops its keys, foreign keys and index.
            migrationBuilder.DropTable(
                name: "DynamicTableTagRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LevelSettingNodeTemplate",
                schema: "BusinessKit");

            // The column is nullable, so existing tag rows can take it without a value.
            migrationBuilder.AddColumn<Guid>(
                name: "ColumnId",
                schema: "BusinessKit",
                table: "DynamicTableTags",
                type: "uuid",
                nullable: true);

            // No onDelete argument is passed, so the default referential action applies here
            // instead of a cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_DynamicTableTags_Columns_ColumnId",
                schema: "BusinessKit",
                table: "DynamicTableTags",
                column: "ColumnId",
                principalSchema: "BusinessKit",
                principalTable: "Columns",
                principalColumn: "Id");
        }
    }
}
