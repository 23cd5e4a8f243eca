/*
 * Reshapes how rows in BusinessKit.DataSetRelationships link to DataSetFields in a PostgreSQL
 * database, as an Entity Framework Core migration bound to PSDatabaseContext. Up replaces four
 * single uuid columns on DataSetRelationships, two of which are foreign keys into DataSetFields,
 * with four nullable uuid[] array columns. It also adds two nullable foreign-key columns on
 * DataSetFields that point back to DataSetRelationships. Down undoes each step in reverse order,
 * restoring the single columns, their indexes and their Restrict foreign keys. Values are not
 * carried between the old and new shapes in either direction: dropped columns lose their data, and
 * added ones start null or at their default.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250206145554_AddParentChildIdsDatasetRelationships")]
    public partial class AddParentChildIdsDatasetRelationships : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are removed before the indexes and columns they sit on, so each
            // later drop targets an object that no constraint still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetRelationships_DataSetFields_ChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // Same for the parent side; after these two calls nothing in DataSetRelationships
            // references DataSetFields.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetRelationships_DataSetFields_ParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // The index on ChildFieldId is removed ahead of the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_DataSetRelationships_ChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropIndex(
                name: "IX_DataSetRelationships_ParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // From here the single-ID columns are removed, discarding whatever IDs the rows held;
            // nothing copies them into the array columns added below.
            migrationBuilder.DropColumn(
                name: "ChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "ParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // RelationDatasetChildFieldId and RelationDatasetParentFieldId have no index or
            // foreign key, as Down also shows, so a column drop is the only step needed for them.
            migrationBuilder.DropColumn(
                name: "RelationDatasetChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "RelationDatasetParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // PostgreSQL's uuid[] array maps to List<Guid>, so one row can now hold any number of
            // child field IDs, or null, which every existing row receives. Array elements carry no
            // foreign key, so the database does not check that listed IDs exist in DataSetFields.
            migrationBuilder.AddColumn<List<Guid>>(
                name: "ChildFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true);

            // Parent-side counterpart of ChildFieldIds, with the same null start and no reference
            // check.
            migrationBuilder.AddColumn<List<Guid>>(
                name: "ParentFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true);

            // Array replacement for RelationDatasetChildFieldId, nullable like the column it
            // replaces.
            migrationBuilder.AddColumn<List<Guid>>(
                name: "RelationDatasetChildFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true);

            // Array replacement for RelationDatasetParentFieldId, nullable like the column it
            // replaces.
            migrationBuilder.AddColumn<List<Guid>>(
                name: "RelationDatasetParentFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true);

            // The link now also runs from DataSetFields to DataSetRelationships. The column is
            // nullable, so a field that belongs to no relationship stays valid with null.
            migrationBuilder.AddColumn<Guid>(
                name: "DataSetRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            // A second, independent column pointing at the same table, so a field can hold one
            // relationship ID in each.
            migrationBuilder.AddColumn<Guid>(
                name: "DataSetRelationshipId1",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            // Indexes on both new columns serve lookups of fields by relationship and support the
            // foreign keys added next.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_DataSetRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "DataSetRelationshipId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_DataSetRelationshipId1",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "DataSetRelationshipId1");

            // No onDelete is given, so EF Core uses NoAction. PostgreSQL then refuses to delete a
            // relationship that a field still references, instead of cascading the delete or
            // setting the column to null.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "DataSetRelationshipId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRelationships",
                principalColumn: "Id");

            // Same NoAction rule for the second column.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId1",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "DataSetRelationshipId1",
                principalSchema: "BusinessKit",
                principalTable: "DataSetRelationships",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up in reverse, so the DataSetFields constraints and indexes come off
            // before their columns.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId1",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_DataSetRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_DataSetRelationshipId1",
                schema: "BusinessKit",
                table: "DataSetFields");

            // Dropping the array columns discards their IDs; none are copied back into the single
            // columns re-added below.
            migrationBuilder.DropColumn(
                name: "ChildFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "ParentFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "RelationDatasetChildFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "RelationDatasetParentFieldIds",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // Both back-reference columns go only after their foreign keys and indexes were
            // dropped above.
            migrationBuilder.DropColumn(
                name: "DataSetRelationshipId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "DataSetRelationshipId1",
                schema: "BusinessKit",
                table: "DataSetFields");

            // Restored as non-nullable, so rows already in the table need a value, and EF fills
            // each one with the default given here.
            migrationBuilder.AddColumn<Guid>(
                name: "ChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "ParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // These two come back nullable, with no default, index or foreign key, which is how Up
            // found them.
            migrationBuilder.AddColumn<Guid>(
                name: "RelationDatasetChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelationDatasetParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: true);

            // Indexes are recreated before the foreign keys that use them.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_ChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "ChildFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_ParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "ParentFieldId");

            // With Restrict, PostgreSQL refuses to delete a DataSetFields row while any
            // relationship's ChildFieldId still names it.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetRelationships_DataSetFields_ChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "ChildFieldId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Same Restrict rule for ParentFieldId; this is the last step and leaves the schema as
            // it was before Up.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetRelationships_DataSetFields_ParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "ParentFieldId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
