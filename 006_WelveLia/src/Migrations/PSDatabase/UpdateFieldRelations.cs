/*
 * Extends the dynamic-field schema in the BusinessKit schema of what the "uuid", "integer" and
 * "boolean" column types show to be a PostgreSQL database. Up adds sort-order and visibility
 * columns to DynamicFields and creates a join table that binds fields to model relationships. It
 * then runs SQL to backfill the data. Down drops the join table and both columns; the data changes
 * made by that SQL stay in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240220061851_UpdateFieldRelations")]
    public partial class UpdateFieldRelations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0, so every current field starts with the same sort order until
            // values are set.
            migrationBuilder.AddColumn<int>(
                name: "SortOrder",
                schema: "BusinessKit",
                table: "DynamicFields",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The default false would hide every existing field; the UPDATE below sets them all to
            // TRUE, and it has to run after this column exists.
            migrationBuilder.AddColumn<bool>(
                name: "Visible",
                schema: "BusinessKit",
                table: "DynamicFields",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateTable(
                name: "DynamicFieldModelRelationship",
                schema: "BusinessKit",
                columns: table => new
                {
                    BindedFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    BindedRelationsLeftFieldId = table.Column<Guid>(type: "uuid", nullable: false),
                    BindedRelationsRightFieldId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The key covers all three columns, so a field can be bound to a given
                    // relationship only once.
                    table.PrimaryKey("PK_DynamicFieldModelRelationship", x => new { x.BindedFieldsId, x.BindedRelationsLeftFieldId, x.BindedRelationsRightFieldId });
                    // Deleting a field removes its binding rows.
                    table.ForeignKey(
                        name: "FK_DynamicFieldModelRelationship_DynamicFields_BindedFieldsId",
                        column: x => x.BindedFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // References the composite (LeftFieldId, RightFieldId) key of
                    // ModelRelationships; deleting a relationship removes its binding rows.
                    table.ForeignKey(
                        name: "FK_DynamicFieldModelRelationship_ModelRelationships_BindedRela~",
                        columns: x => new { x.BindedRelationsLeftFieldId, x.BindedRelationsRightFieldId },
                        principalSchema: "BusinessKit",
                        principalTable: "ModelRelationships",
                        principalColumns: new[] { "LeftFieldId", "RightFieldId" },
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key leads with BindedFieldsId, so lookups by relationship pair need this
            // separate index.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicFieldModelRelationship_BindedRelationsLeftFieldId_Bi~",
                schema: "BusinessKit",
                table: "DynamicFieldModelRelationship",
                columns: new[] { "BindedRelationsLeftFieldId", "BindedRelationsRightFieldId" });

            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"DynamicFields\" SET \"Visible\" = TRUE;");

            // Any field used as the RightFieldId of a relationship stops being required; fields
            // that only appear as LeftFieldId keep their value.
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"DynamicFields\" \r\nSET \"IsRequired\" = FALSE \r\nWHERE \"Id\" IN (SELECT \"RightFieldId\" FROM \"BusinessKit\".\"ModelRelationships\");");

            // The same right-side fields also lose their uniqueness flag.
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"DynamicFields\" \r\nSET \"IsUnique\" = FALSE \r\nWHERE \"Id\" IN (SELECT \"RightFieldId\" FROM \"BusinessKit\".\"ModelRelationships\");");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DynamicFieldModelRelationship",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "SortOrder",
                schema: "BusinessKit",
                table: "DynamicFields");

            migrationBuilder.DropColumn(
                name: "Visible",
                schema: "BusinessKit",
                table: "DynamicFields");
        }
    }
}
