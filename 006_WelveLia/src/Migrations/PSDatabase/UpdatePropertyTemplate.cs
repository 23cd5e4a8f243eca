/*
 * Reshapes the BusinessKit schema for PSDatabaseContext. Up removes six audit columns from
 * NodeTemplates and gives each node template an optional LevelId reference to LevelSettings. It
 * also adds a join table that links node templates to property templates many-to-many. Down undoes
 * these steps in roughly reverse order, removing the foreign key before the index and column it
 * depends on, then re-creating the audit columns. Running Up and then Down restores the table's
 * shape but not the values that were in the dropped columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable restore

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230823082308_UpdatePropertyTemplate")]
    
    public partial class UpdatePropertyTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the audit columns deletes their stored values. The six drops are
            // independent, so their order among themselves does not matter.
            migrationBuilder.DropColumn(
                name: "CreatedBy",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "CreatedOn",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "DeletedBy",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "DeletedOn",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastModifiedBy",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastModifiedOn",
                table: "NodeTemplates",
                schema: "BusinessKit");

            // LevelId is nullable so that existing rows, which have no level yet, stay valid once
            // the foreign key below is added.
            migrationBuilder.AddColumn<int>(
                name: "LevelId",
                table: "NodeTemplates",
                type: "integer",
                schema: "BusinessKit",
                nullable: true);

            // Each row of this join table pairs one node template with one property template.
            migrationBuilder.CreateTable(
                name: "NodeTemplatePropertyTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    NodeTemplatesId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a given pair appear only once, so linking the same
                    // property template to a node template twice fails.
                    table.PrimaryKey("PK_NodeTemplatePropertyTemplate", x => new { x.NodeTemplatesId, x.PropertyTemplatesId });
                    // Cascade delete removes a node template's link rows when that node template
                    // is deleted, instead of blocking the delete.
                    table.ForeignKey(
                        name: "FK_NodeTemplatePropertyTemplate_NodeTemplates_NodeTemplatesId",
                        column: x => x.NodeTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "NodeTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The same cascade rule applies to property templates: deleting one removes
                    // its links from every node template.
                    table.ForeignKey(
                        name: "FK_NodeTemplatePropertyTemplate_PropertyTemplates_PropertyTemp~",
                        column: x => x.PropertyTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes LevelId so that lookups by level, and checks against the foreign key added
            // below, can use it.
            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplates_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "LevelId");

            // The primary key already leads with NodeTemplatesId, so only PropertyTemplatesId
            // needs its own index for lookups from the property side.
            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplatePropertyTemplate_PropertyTemplatesId",
                schema: "BusinessKit",
                table: "NodeTemplatePropertyTemplate",
                column: "PropertyTemplatesId");

            // This is added last, after its column and index exist. No onDelete is given, so
            // deleting a referenced LevelSettings row is not cascaded to node templates.
            migrationBuilder.AddForeignKey(
                name: "FK_NodeTemplates_LevelSettings_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "LevelId",
                principalSchema: "BusinessKit",
                principalTable: "LevelSettings",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because the index and the LevelId column it relies on are
            // removed next.
            migrationBuilder.DropForeignKey(
                name: "FK_NodeTemplates_LevelSettings_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            // Dropping the table removes all link rows, along with its keys and index.
            migrationBuilder.DropTable(
                name: "NodeTemplatePropertyTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_NodeTemplates_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            // Any level assignments are lost at this step.
            migrationBuilder.DropColumn(
                name: "LevelId",
                table: "NodeTemplates",
                schema: "BusinessKit");

            // CreatedBy is non-nullable, so existing rows get the constant default below rather
            // than their former values.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBy",
                table: "NodeTemplates",
                type: "uuid",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // CreatedOn works the same way: every existing row receives the fixed default
            // timestamp shown.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedOn",
                table: "NodeTemplates",
                type: "timestamp with time zone",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            // The deletion columns are nullable and need no default, so existing rows get null.
            migrationBuilder.AddColumn<Guid>(
                name: "DeletedBy",
                table: "NodeTemplates",
                type: "uuid",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedOn",
                table: "NodeTemplates",
                type: "timestamp with time zone",
                schema: "BusinessKit",
                nullable: true);

            // LastModifiedBy is required like CreatedBy and takes the same default, while
            // LastModifiedOn below stays nullable.
            migrationBuilder.AddColumn<Guid>(
                name: "LastModifiedBy",
                table: "NodeTemplates",
                type: "uuid",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<DateTime>(
                name: "LastModifiedOn",
                table: "NodeTemplates",
                type: "timestamp with time zone",
                schema: "BusinessKit",
                nullable: true);
        }
    }
}
