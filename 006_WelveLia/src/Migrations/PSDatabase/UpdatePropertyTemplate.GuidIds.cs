/*
 * Creates the many-to-many link table between node templates and property templates. Each row
 * pairs two GUIDs, and deleting either parent removes its rows.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class UpdatePropertyTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are non-nullable uuid, so every link row must name one node template
            // and one property template.
            migrationBuilder.CreateTable(
                name: "NodeTemplatePropertyTemplate",
                columns: table => new
                {
                    NodeTemplatesId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyTemplatesId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a pairing appear only once, so inserting the same two
                    // IDs again is rejected.
                    table.PrimaryKey("PK_NodeTemplatePropertyTemplate", x => new { x.NodeTemplatesId, x.PropertyTemplatesId });
                    // When a node template is deleted, all of its link rows are deleted with it.
                    table.ForeignKey(
                        name: "FK_NodeTemplatePropertyTemplate_NodeTemplates_NodeTemplatesId",
                        column: x => x.NodeTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "NodeTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The shortened constraint name ends in a tilde and must be used exactly as
                    // written wherever it is referenced.
                    table.ForeignKey(
                        name: "FK_NodeTemplatePropertyTemplate_PropertyTemplates_PropertyTemp~",
                        column: x => x.PropertyTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

    }
}
