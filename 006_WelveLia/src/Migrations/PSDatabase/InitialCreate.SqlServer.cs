/*
 * Up creates three tables that link rows of tables in the BusinessKit schema, which must already
 * exist or the foreign key steps fail. No schema is passed to CreateTable, so the new tables go
 * into the database's default schema. Two of them are plain many-to-many join tables.
 * ModelRelationships pairs two DynamicFields rows and carries its own Id, type, cardinality and
 * audit columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Joins LevelSettings to NodeTemplates. The composite key allows one row per pair, so
            // inserting the same pair twice fails. Deleting a row on either side removes its link
            // rows through the two cascades.
            migrationBuilder.CreateTable(
                name: "LevelSettingNodeTemplate",
                columns: table => new
                {
                    LevelSettingsId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    NodeTemplatesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // LevelSettingsId is the leading key column, so the key index can seek by a
                    // level setting, but finding rows by NodeTemplatesId alone has no index to
                    // seek on.
                    table.PrimaryKey("PK_LevelSettingNodeTemplate", x => new { x.LevelSettingsId, x.NodeTemplatesId });
                    table.ForeignKey(
                        name: "FK_LevelSettingNodeTemplate_LevelSettings_LevelSettingsId",
                        column: x => x.LevelSettingsId,
                        principalTable: "LevelSettings",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LevelSettingNodeTemplate_NodeTemplates_NodeTemplatesId",
                        column: x => x.NodeTemplatesId,
                        principalTable: "NodeTemplates",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                });

            // RelationshipType and Cardinality are stored as int, so whatever codes the model uses
            // are kept as plain numbers. Deleted is the only nullable column, so every other
            // column, the audit ids and times included, must be supplied on insert.
            migrationBuilder.CreateTable(
                name: "ModelRelationships",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LeftFieldId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RightFieldId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RelationshipType = table.Column<int>(type: "int", nullable: false),
                    Cardinality = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Created = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LastModified = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Deleted = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the single Id column. Because of that, the same LeftFieldId and
                    // RightFieldId pair can appear in more than one row.
                    table.PrimaryKey("PK_ModelRelationships", x => x.Id);
                    // Only the left side cascades from DynamicFields. A field still named on the
                    // right side of a relationship can't be deleted until that relationship is removed.
                    table.ForeignKey(
                        name: "FK_ModelRelationships_DynamicFields_LeftFieldId",
                        column: x => x.LeftFieldId,
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                    // If this key cascaded as well, DynamicFields would have two cascade paths
                    // into this table. SQL Server refuses such a key when creating it, so this
                    // side uses Restrict.
                    table.ForeignKey(
                        name: "FK_ModelRelationships_DynamicFields_RightFieldId",
                        column: x => x.RightFieldId,
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Restrict);
                });

            // Joins DynamicFields to QueryTemplate with the same pattern as
            // LevelSettingNodeTemplate: a composite key over both ids and a cascade from each
            // side.
            migrationBuilder.CreateTable(
                name: "DynamicFieldQueryTemplate",
                columns: table => new
                {
                    DynamicFieldsId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    QueryTemplatesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicFieldQueryTemplate", x => new { x.DynamicFieldsId, x.QueryTemplatesId });
                    table.ForeignKey(
                        name: "FK_DynamicFieldQueryTemplate_DynamicFields_DynamicFieldsId",
                        column: x => x.DynamicFieldsId,
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                    // The principal table is named QueryTemplate in the singular, unlike the other
                    // principal tables, so its name must stay in step with the table in the
                    // BusinessKit schema.
                    table.ForeignKey(
                        name: "FK_DynamicFieldQueryTemplate_QueryTemplate_QueryTemplatesId",
                        column: x => x.QueryTemplatesId,
                        principalTable: "QueryTemplate",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
