/*
 * Creates a join table in the BusinessKit schema that links notation elements to property
 * templates, and Down drops it again. Entity Framework Core runs Up when migrating forward and
 * Down when rolling back, and the attributes tie this migration to PSDatabaseContext and set its
 * place in the migration order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250604065351_DefaultPropertyToNotationElement")]
    public partial class DefaultPropertyToNotationElement : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row pairs one notation element with one property template, and neither id may
            // be null. The composite key allows each pair once, and deleting an element or a
            // template removes its pairings.
            migrationBuilder.CreateTable(
                name: "NotationElementPropertyTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationElementsId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // NotationElementsId leads the composite key, so lookups by element can use
                    // the key's index, while lookups by template cannot.
                    table.PrimaryKey("PK_NotationElementPropertyTemplate", x => new { x.NotationElementsId, x.PropertyTemplatesId });
                    // The NotationElements table must already exist in BusinessKit, or adding this
                    // constraint fails.
                    table.ForeignKey(
                        name: "FK_NotationElementPropertyTemplate_NotationElements_NotationEl~",
                        column: x => x.NotationElementsId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // PropertyTemplates must likewise already exist, and each PropertyTemplatesId
                    // must match one of its Id values.
                    table.ForeignKey(
                        name: "FK_NotationElementPropertyTemplate_PropertyTemplates_PropertyT~",
                        column: x => x.PropertyTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Supports lookups and cascade deletes by template, which the composite key cannot
            // serve because its first column is NotationElementsId.
            migrationBuilder.CreateIndex(
                name: "IX_NotationElementPropertyTemplate_PropertyTemplatesId",
                schema: "BusinessKit",
                table: "NotationElementPropertyTemplate",
                column: "PropertyTemplatesId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key, index and foreign keys, so no separate
            // drops are needed, but every stored pairing is lost.
            migrationBuilder.DropTable(
                name: "NotationElementPropertyTemplate",
                schema: "BusinessKit");
        }
    }
}
