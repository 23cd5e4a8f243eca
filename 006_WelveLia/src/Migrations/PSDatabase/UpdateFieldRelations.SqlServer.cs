/*
 * Adds a join table that links dynamic fields to model relationships, so one field can be bound to
 * many relationships and one relationship to many fields. The relationship side uses a two-column
 * foreign key that matches the composite key of ModelRelationships.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class UpdateFieldRelations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No schema is passed here, so this table is not placed in BusinessKit alongside the
            // tables it references.
            migrationBuilder.CreateTable(
                name: "DynamicFieldModelRelationship",
                columns: table => new
                {
                    BindedRelationsLeftFieldId = table.Column<int>(type: "int", nullable: false),
                    BindedRelationsRightFieldId = table.Column<int>(type: "int", nullable: false),
                    BindedFieldsId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The key spans all three columns, so a given field can be linked to a given
                    // relationship only once.
                    table.PrimaryKey("PK_DynamicFieldModelRelationship", x => new
                    {
                        x.BindedFieldsId,
                        x.BindedRelationsLeftFieldId,
                        x.BindedRelationsRightFieldId
                    });
                    // Deleting a dynamic field deletes its link rows.
                    table.ForeignKey(
                        name: "FK_DynamicFieldModelRelationship_DynamicFields_BindedFieldsId",
                        column: x => x.BindedFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The two columns must together match an existing LeftFieldId and RightFieldId
                    // pair, and deleting that relationship deletes its link rows.
                    table.ForeignKey(
                        name: "FK_DynamicFieldModelRelationship_ModelRelationships_BindedRela~",
                        columns: x => new { x.BindedRelationsLeftFieldId, x.BindedRelationsRightFieldId },
                        principalSchema: "BusinessKit",
                        principalTable: "ModelRelationships",
                        principalColumns: new[] { "LeftFieldId", "RightFieldId" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
