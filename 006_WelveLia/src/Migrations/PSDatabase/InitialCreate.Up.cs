/*
 * Creates the DynamicCellRelationships table, which links two rows of BusinessKit.DynamicCells as
 * a left and a right cell and may point to one ModelRelationships row through a pair of field ids.
 * Deleting either cell removes the link row, while deleting the model relationship only clears
 * that pair.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20230410102043_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Columns use the PostgreSQL uuid type; only the two relationship field ids may be
            // null, so a link can exist without a model relationship.
            migrationBuilder.CreateTable(name: "DynamicCellRelationships", columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                LeftCellId = table.Column<Guid>(type: "uuid", nullable: false),
                RightCellId = table.Column<Guid>(type: "uuid", nullable: false),
                RelationshipLeftFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                RelationshipRightFieldId = table.Column<Guid>(type: "uuid", nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_DynamicCellRelationships", x => x.Id);
                table.ForeignKey(name: "FK_DynamicCellRelationships_DynamicCells_LeftCellId", column: x => x.LeftCellId, principalTable: "DynamicCells", principalColumn: "Id", principalSchema: "BusinessKit", onDelete: ReferentialAction.Cascade);
                table.ForeignKey(name: "FK_DynamicCellRelationships_DynamicCells_RightCellId", column: x => x.RightCellId, principalTable: "DynamicCells", principalColumn: "Id", principalSchema: "BusinessKit", onDelete: ReferentialAction.Cascade);
                // The key is composite and matches ModelRelationships on LeftFieldId and
                // RightFieldId together; on delete both columns are set to null, which their
                // nullability allows.
                table.ForeignKey(name: "FK_DynamicCellRelationships_ModelRelationships_RelationshipLef~", columns: x => new { x.RelationshipLeftFieldId, x.RelationshipRightFieldId }, principalTable: "ModelRelationships", principalColumns: new[] { "LeftFieldId", "RightFieldId" }, principalSchema: "BusinessKit", onDelete: ReferentialAction.SetNull);
            });
        }
    }
}
