/*
 * Reworks the relationship schema so that each DataSetRelationships row links to fields through
 * many-to-many join tables instead of single text columns naming one parent and one child. Up adds
 * the new join tables and copies each relationship's existing parent and child field id into them
 * with raw SQL. It then drops the old field and record columns together with their foreign keys
 * and indexes. Last, it calls the two private helpers, which add a second pair of join tables that
 * start empty. Down drops every table Up created, removes the added Guid columns and restores the
 * four old columns as nullable text with their indexes and foreign keys, without copying any links
 * back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using ProcessStudio.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace ProcessStudio.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250222111251_AddDataSetFieldsRelationshipsManyToMany")]
    public partial class AddDataSetFieldsRelationshipsManyToMany : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Added as non-nullable with a default so existing relationship rows can receive a
            // value; nothing later in Up writes to this column.
            migrationBuilder.AddColumn<Guid>(
                name: "ParentFieldsId",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Join table for parent fields; the SQL copy below needs it to exist first.
            migrationBuilder.CreateTable(
                name: "DataSetRelationshipParentFields",
                columns: table => new
                {
                    ParentFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a field-relationship pair appear only once, while one
                    // relationship may still list many fields and one field many relationships.
                    table.PrimaryKey("PK_DataSetRelationshipParentFields", x => new { x.ParentFieldsId, x.ParentRelationshipsId });
                    // Cascade means deleting a field removes its link rows rather than being
                    // blocked by them.
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipParentFields_DataSetFields_ParentFieldsId",
                        column: x => x.ParentFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The trailing ~ marks a shortened name: the full
                    // FK_DataSetRelationshipParentFields_DataSetRelationships_ParentRelationshipsId
                    // has 77 characters, cut to 62 plus the marker to fit PostgreSQL's
                    // 63-character identifier limit. Deleting a relationship also cascades to its
                    // link rows.
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipParentFields_DataSetRelationships_Parent~",
                        column: x => x.ParentRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Copies the old one-to-one link: every existing relationship yields one row pairing
            // its Id with its ParentFieldId, which is stored as text and converted by the
            // PostgreSQL ::uuid cast. It must run after the table is created and before
            // ParentFieldId is dropped below, or the links would be lost. Since Id is the key the
            // foreign keys point at, the copy produces no duplicate pairs for the composite key.
            migrationBuilder.Sql(@"
                INSERT INTO ""BusinessKit"".""DataSetRelationshipParentFields""
                    (""ParentRelationshipsId"", ""ParentFieldsId"")
                SELECT ""Id"" AS ""ParentRelationshipsId"", ""ParentFieldId""::uuid AS ""ParentFieldsId""
                FROM ""BusinessKit"".""DataSetRelationships""
            ");

            // The constraint and index on ParentRecordId are removed before its column is dropped;
            // no record data is carried into the new tables.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetRelationships_DataSetRecords_ParentRecordId",
                table: "DataSetRelationships");

            migrationBuilder.DropIndex(
                name: "IX_DataSetRelationships_ParentRecordId",
                table: "DataSetRelationships");

            // Dropping ParentFieldId discards the text values just copied into the join table.
            migrationBuilder.DropColumn(
                name: "ParentFieldId",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "ParentRecordId",
                table: "DataSetRelationships");

            // The same sequence repeats for the child side: new column, join table, copy, then
            // removal of the old child columns.
            migrationBuilder.AddColumn<Guid>(
                name: "ChildFieldsId",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.CreateTable(
                name: "DataSetRelationshipChildFields",
                columns: table => new
                {
                    ChildFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // As on the parent side, each field-relationship pair may appear once and both
                    // foreign keys cascade on delete.
                    table.PrimaryKey("PK_DataSetRelationshipChildFields", x => new { x.ChildFieldsId, x.ChildRelationshipsId });
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipChildFields_DataSetFields_ChildFieldsId",
                        column: x => x.ChildFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipChildFields_DataSetRelationships_ChildRe~",
                        column: x => x.ChildRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Mirrors the parent copy: each relationship's ChildFieldId text becomes one
            // (ChildRelationshipsId, ChildFieldsId) row, again before that column is dropped.
            migrationBuilder.Sql(@"
                INSERT INTO ""BusinessKit"".""DataSetRelationshipChildFields""
                    (""ChildRelationshipsId"", ""ChildFieldsId"")
                SELECT ""Id"" AS ""ChildRelationshipsId"", ""ChildFieldId""::uuid AS ""ChildFieldsId""
                FROM ""BusinessKit"".""DataSetRelationships""
            ");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetRelationships_DataSetRecords_ChildRecordId",
                table: "DataSetRelationships");

            migrationBuilder.DropIndex(
                name: "IX_DataSetRelationships_ChildRecordId",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "ChildFieldId",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "ChildRecordId",
                table: "DataSetRelationships");

            // Supports lookups of parent links by field id.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationshipParentFields_ParentFieldsId",
                table: "DataSetRelationshipParentFields",
                column: "ParentFieldsId");

            // ChildRelationshipsId is the second column of the child table's composite key, so
            // this index serves lookups by relationship, which the key order does not lead with.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationshipChildFields_ChildRelationshipsId",
                table: "DataSetRelationshipChildFields",
                column: "ChildRelationshipsId");

            // The helper tables are created last and receive no copied data, so they start empty.
            CreateRelationDatasetParentFields(migrationBuilder);

            CreateRelationDatasetChildFields(migrationBuilder);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the join tables discards every link stored in them; nothing here writes
            // those links back into the restored columns.
            migrationBuilder.DropTable(
                name: "RelationDatasetParentFields");

            migrationBuilder.DropTable(
                name: "RelationDatasetChildFields");

            migrationBuilder.DropTable(
                name: "DataSetRelationshipParentFields");

            migrationBuilder.DropTable(
                name: "DataSetRelationshipChildFields");

            // Removes the Guid columns added at the start of Up.
            migrationBuilder.DropColumn(
                name: "ChildFieldsId",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "ParentFieldsId",
                table: "DataSetRelationships");

            // The four old columns return as nullable text, so existing rows hold NULL in them
            // after the rollback.
            migrationBuilder.AddColumn<string>(
                name: "ChildFieldId",
                table: "DataSetRelationships",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ChildRecordId",
                table: "DataSetRelationships",
                type: "text",
                nullable: true);


            migrationBuilder.AddColumn<string>(
                name: "ParentFieldId",
                table: "DataSetRelationships",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParentRecordId",
                table: "DataSetRelationships",
                type: "text",
                nullable: true);

            // Indexes are rebuilt before the foreign keys that use these columns.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_ChildRecordId",
                table: "DataSetRelationships",
                column: "ChildRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_ParentRecordId",
                table: "DataSetRelationships",
                column: "ParentRecordId");

            // No onDelete argument is passed here, unlike the cascade used on the join tables.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetRelationships_DataSetRecords_ParentRecordId",
                table: "DataSetRelationships",
                column: "ParentRecordId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRecords",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetRelationships_DataSetRecords_ChildRecordId",
                table: "DataSetRelationships",
                column: "ChildRecordId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRecords",
                principalColumn: "Id");
        }
        /// <summary>
        /// Parent Fields
        /// </summary>
        /// <param name="migrationBuilder"></param>
        private void CreateRelationDatasetParentFields(MigrationBuilder migrationBuilder)
        {
            // Second join table for parent fields; its key leads with the relationship id, the
            // reverse of DataSetRelationshipParentFields, and Up's SQL does not fill it.
            migrationBuilder.CreateTable(
                name: "RelationDatasetParentFields",
                columns: table => new
                {
                    RelationDatasetParentFieldRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetParentFieldsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RelationDatasetParentFields", x => new { x.RelationDatasetParentFieldRelationshipsId, x.RelationDatasetParentFieldsId });
                    // Both foreign keys cascade, so deleting either a field or a relationship
                    // removes its rows here.
                    table.ForeignKey(
                        name: "FK_RelationDatasetParentFields_DataSetFields_RelationDatasetPa~",
                        column: x => x.RelationDatasetParentFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RelationDatasetParentFields_DataSetRelationships_RelationDa~",
                        column: x => x.RelationDatasetParentFieldRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
        /// <summary>
        /// Child Fields
        /// </summary>
        /// <param name="migrationBuilder"></param>
        private void CreateRelationDatasetChildFields(MigrationBuilder migrationBuilder)
        {
                // Child-side counterpart of the table above, with the same key order and cascading
                // foreign keys.
                migrationBuilder.CreateTable(
                name: "RelationDatasetChildFields",
                columns: table => new
                {
                    RelationDatasetChildFieldRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetChildFieldsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RelationDatasetChildFields", x => new { x.RelationDatasetChildFieldRelationshipsId, x.RelationDatasetChildFieldsId });
                    table.ForeignKey(
                        name: "FK_RelationDatasetChildFields_DataSetFields_RelationDatasetChi~",
                        column: x => x.RelationDatasetChildFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RelationDatasetChildFields_DataSetRelationships_RelationDat~",
                        column: x => x.RelationDatasetChildFieldRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
