/*
 * Up creates a join table in the BusinessKit schema that links NotationConnectors rows to
 * PropertyTemplates rows, one row per pair, so each side can hold many of the other.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddZenroLor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are non-nullable integers, so every link row must name one connector
            // and one template.
            migrationBuilder.CreateTable(
                name: "NotationConnectorPropertyTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationConnectorId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each connector–template pair only once, so
                    // inserting the same pair twice fails.
                    table.PrimaryKey("PK_NotationConnectorPropertyTemplate", x => new { x.NotationConnectorId, x.PropertyTemplatesId });
                    // Deleting a NotationConnectors row cascades to its link rows here, leaving no
                    // orphaned links.
                    table.ForeignKey(
                        name: "FK_NotationConnectorPropertyTemplate_NotationConnectors_Notati~",
                        column: x => x.NotationConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationConnectors",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a PropertyTemplates row likewise removes only its link rows, never
                    // the connectors on the other side.
                    table.ForeignKey(
                        name: "FK_NotationConnectorPropertyTemplate_PropertyTemplates_Propert~",
                        column: x => x.PropertyTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
