/*
 * Replaces four nullable foreign-key columns on BusinessKit.DataSetFields, each pointing at one
 * DataSetRelationships row, with four join tables, so that a field and a relationship can be
 * linked many-to-many. Up removes the old foreign keys, then their indexes, then the columns, and
 * after that creates the join tables, each with a composite primary key and two foreign keys,
 * before indexing each table's second key column. Down runs the same kinds of steps in reverse and
 * restores the columns as nullable uuid values with their indexes and Restrict foreign keys.
 * Neither direction copies link values between the columns and the join tables, so values in the
 * dropped columns are lost after Up and join rows are lost after Down. The uuid column type means
 * the schema targets PostgreSQL.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250222111251_AddDataSetFieldsRelationshipsManyToMany")]
    public partial class AddDataSetFieldsRelationshipsManyToMany : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are dropped first so that no constraint still references the four
            // columns when their indexes and the columns themselves are removed further down. Each
            // name must match the name of the constraint as it exists in the database, or the drop
            // fails.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ChildRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ParentRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            // This name and several below end in "~" at 63 characters, the PostgreSQL identifier
            // length limit. They are kept in that shortened form because the shortened form is the
            // identifier the database actually holds.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetChildFiel~",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetParentFie~",
                schema: "BusinessKit",
                table: "DataSetFields");

            // These four indexes cover the same columns whose foreign keys were just dropped. They
            // are removed before the columns so that each index is dropped under its own name
            // rather than implicitly with its column.
            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_ChildRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_ParentRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_RelationDatasetChildFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_RelationDatasetParentFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            // Dropping these columns discards every field-to-relationship link they held. Up
            // writes nothing into the new join tables, so those links would have to be recreated
            // separately.
            migrationBuilder.DropColumn(
                name: "ChildRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "ParentRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "RelationDatasetChildFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "RelationDatasetParentFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            // A row here links one DataSetFields row to one DataSetRelationships row. The same
            // field can appear under many relationships, and the same relationship can have many
            // fields. Both columns are non-nullable because a link row only makes sense with both
            // ends set.
            migrationBuilder.CreateTable(
                name: "DataSetRelationshipChildFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    ChildFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key forbids duplicate pairs, so inserting the same field and
                    // relationship twice fails. Its underlying index leads with ChildFieldsId,
                    // which serves lookups by field but not lookups by relationship alone. The
                    // index created at the end of Up covers those.
                    table.PrimaryKey("PK_DataSetRelationshipChildFields", x => new { x.ChildFieldsId, x.ChildRelationshipsId });
                    // With Restrict on the field side, deleting a DataSetFields row that still
                    // appears in this table is refused by the database. The link rows must be
                    // removed first.
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipChildFields_DataSetFields_ChildFieldsId",
                        column: x => x.ChildFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade on the relationship side means deleting a DataSetRelationships row
                    // also deletes all of its link rows here. For example, deleting a relationship
                    // linked to fields A and B removes both rows and leaves A and B in place.
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipChildFields_DataSetRelationships_ChildRe~",
                        column: x => x.ChildRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table follows the same layout and delete rules as
            // DataSetRelationshipChildFields, but for the parent side. The field id leads the
            // primary key, a field cannot be deleted while it is linked, and deleting a
            // relationship removes its rows.
            migrationBuilder.CreateTable(
                name: "DataSetRelationshipParentFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    ParentFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetRelationshipParentFields", x => new { x.ParentFieldsId, x.ParentRelationshipsId });
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipParentFields_DataSetFields_ParentFieldsId",
                        column: x => x.ParentFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipParentFields_DataSetRelationships_Parent~",
                        column: x => x.ParentRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unlike the two tables above, the relationship id comes first in this table's
            // composite primary key and the field id second. That choice decides which column
            // needs the extra index at the end of Up.
            migrationBuilder.CreateTable(
                name: "RelationDatasetChildFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    RelationDatasetChildFieldRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetChildFieldsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Because the relationship id leads this key, lookups by relationship use the
                    // primary key index. Lookups by field rely on the separate index on
                    // RelationDatasetChildFieldsId.
                    table.PrimaryKey("PK_RelationDatasetChildFields", x => new { x.RelationDatasetChildFieldRelationshipsId, x.RelationDatasetChildFieldsId });
                    table.ForeignKey(
                        name: "FK_RelationDatasetChildFields_DataSetFields_RelationDatasetChil~",
                        column: x => x.RelationDatasetChildFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_RelationDatasetChildFields_DataSetRelationships_RelationData~",
                        column: x => x.RelationDatasetChildFieldRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table mirrors RelationDatasetChildFields for the parent side. The relationship
            // id leads the key, Restrict applies on DataSetFields, and Cascade applies on
            // DataSetRelationships.
            migrationBuilder.CreateTable(
                name: "RelationDatasetParentFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    RelationDatasetParentFieldRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetParentFieldsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RelationDatasetParentFields", x => new { x.RelationDatasetParentFieldRelationshipsId, x.RelationDatasetParentFieldsId });
                    table.ForeignKey(
                        name: "FK_RelationDatasetParentFields_DataSetFields_RelationDatasetPa~",
                        column: x => x.RelationDatasetParentFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_RelationDatasetParentFields_DataSetRelationships_RelationDa~",
                        column: x => x.RelationDatasetParentFieldRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each of these indexes is on whichever key column is not first in its table's primary
            // key. That makes the foreign-key checks and joins from that side indexed too: the
            // relationship id for the two DataSetRelationship tables, and the field id for the two
            // RelationDataset tables.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationshipChildFields_ChildRelationshipsId",
                schema: "BusinessKit",
                table: "DataSetRelationshipChildFields",
                column: "ChildRelationshipsId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationshipParentFields_ParentRelationshipsId",
                schema: "BusinessKit",
                table: "DataSetRelationshipParentFields",
                column: "ParentRelationshipsId");

            // Here the indexed column is the field id, because the relationship id already leads
            // this table's primary key.
            migrationBuilder.CreateIndex(
                name: "IX_RelationDatasetChildFields_RelationDatasetChildFieldsId",
                schema: "BusinessKit",
                table: "RelationDatasetChildFields",
                column: "RelationDatasetChildFieldsId");

            migrationBuilder.CreateIndex(
                name: "IX_RelationDatasetParentFields_RelationDatasetParentFieldsId",
                schema: "BusinessKit",
                table: "RelationDatasetParentFields",
                column: "RelationDatasetParentFieldsId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the join tables removes their foreign keys, indexes and every link row. Any
            // many-to-many links created after Up are not written back into the restored columns.
            migrationBuilder.DropTable(
                name: "DataSetRelationshipChildFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetRelationshipParentFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RelationDatasetChildFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RelationDatasetParentFields",
                schema: "BusinessKit");

            // The columns return as nullable. Every existing DataSetFields row therefore gets null
            // in all four columns, with no link to any relationship until the values are set
            // again.
            migrationBuilder.AddColumn<Guid>(
                name: "ChildRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ParentRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelationDatasetChildFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelationDatasetParentFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            // The indexes are recreated under their former names before the foreign keys are
            // added. Their names must match the ones Up drops, so that applying Up again after
            // Down finds them.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_ChildRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "ChildRelationshipId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_ParentRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "ParentRelationshipId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_RelationDatasetChildFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "RelationDatasetChildFieldRelationshipId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_RelationDatasetParentFieldRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "RelationDatasetParentFieldRelationshipId");

            // All four restored foreign keys use Restrict, so a DataSetRelationships row cannot be
            // deleted while any field's column still references it. Their names, including the
            // shortened ones ending in "~", must match exactly the names Up drops.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ChildRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "ChildRelationshipId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ParentRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "ParentRelationshipId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetChildFiel~",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "RelationDatasetChildFieldRelationshipId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetParentFie~",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "RelationDatasetParentFieldRelationshipId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
