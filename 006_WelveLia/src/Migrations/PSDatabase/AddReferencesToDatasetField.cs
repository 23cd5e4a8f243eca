/*
 * Reshapes how dataset fields link to dataset relationships in the BusinessKit schema of the
 * PostgreSQL database behind PSDatabaseContext. Up replaces four uuid[] id-list columns on
 * DataSetRelationships with foreign-key columns on DataSetFields. The two existing generically
 * named link columns get descriptive names, two new nullable ones are added, and every
 * field-to-relationship link becomes a Restrict key; relationships also gain an indexed key to
 * DataSets. Down reverses each step, but data is not carried across: Up discards the array
 * contents and Down discards the two added key columns.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250213155500_AddReferencesToDatasetField")]
    public partial class AddReferencesToDatasetField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraints are dropped before their columns are renamed because their names
            // embed the old column names. Up re-adds them under new names after the renames.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId1",
                table: "DataSetFields",
                schema: "BusinessKit");

            // The four id-list columns are dropped along with their contents. Nothing here copies
            // those ids into the new key columns.
            migrationBuilder.DropColumn(
                name: "ChildFieldIds",
                table: "DataSetRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "ParentFieldIds",
                table: "DataSetRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "RelationDatasetChildFieldIds",
                table: "DataSetRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "RelationDatasetParentFieldIds",
                table: "DataSetRelationships",
                schema: "BusinessKit");

            // Renaming keeps each row's existing relationship id, which drop-and-add would not.
            // The suffixed column becomes the parent link and the unsuffixed one the child link,
            // and Down relies on the same pairing.
            migrationBuilder.RenameColumn(
                name: "DataSetRelationshipId1",
                table: "DataSetFields",
                newName: "RelationDatasetParentFieldRelationshipId",
                schema: "BusinessKit");

            migrationBuilder.RenameColumn(
                name: "DataSetRelationshipId",
                table: "DataSetFields",
                newName: "RelationDatasetChildFieldRelationshipId",
                schema: "BusinessKit");

            // The indexes are renamed rather than recreated. Their new names follow the
            // IX_Table_Column pattern used by the indexes created below.
            migrationBuilder.RenameIndex(
                name: "IX_DataSetFields_DataSetRelationshipId1",
                table: "DataSetFields",
                newName: "IX_DataSetFields_RelationDatasetParentFieldRelationshipId",
                schema: "BusinessKit");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFields_DataSetRelationshipId",
                table: "DataSetFields",
                newName: "IX_DataSetFields_RelationDatasetChildFieldRelationshipId",
                schema: "BusinessKit");

            // Both new link columns are nullable with a null default. This lets the ALTER succeed
            // on a table that already has rows, and each existing field starts with no
            // relationship.
            migrationBuilder.AddColumn<Guid>(
                name: "ChildRelationshipId",
                table: "DataSetFields",
                type: "uuid",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<Guid>(
                name: "ParentRelationshipId",
                table: "DataSetFields",
                type: "uuid",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            // The unnamed third argument is the column, so this indexes
            // DataSetRelationships.RelationDatasetId ahead of the key added to it at the end of
            // Up.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_RelationDatasetId",
                table: "DataSetRelationships", "RelationDatasetId",
                schema: "BusinessKit");

            // Each new link column gets its own index before its foreign key is added.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_ChildRelationshipId",
                table: "DataSetFields",
                column: "ChildRelationshipId",
                schema: "BusinessKit");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_ParentRelationshipId",
                table: "DataSetFields",
                column: "ParentRelationshipId",
                schema: "BusinessKit");

            // All four field-to-relationship keys use Restrict. Deleting a DataSetRelationships
            // row therefore fails while any field still points at it through any of these columns.
            // A null in the column imposes nothing.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ChildRelationshipId",
                table: "DataSetFields",
                column: "ChildRelationshipId",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ParentRelationshipId",
                table: "DataSetFields",
                column: "ParentRelationshipId",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Restrict);

            // The names ending in ~ are used verbatim, and Down drops these exact strings.
            // Changing one without the other would leave Down looking for a constraint that does
            // not exist.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetChildFiel~",
                table: "DataSetFields",
                column: "RelationDatasetChildFieldRelationshipId",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetParentFie~",
                table: "DataSetFields",
                column: "RelationDatasetParentFieldRelationshipId",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Restrict);

            // With no onDelete given, this key gets the builder's default, NoAction, rather than
            // the explicit Restrict above. Up fails here if any stored non-null RelationDatasetId
            // does not match a DataSets row.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetRelationships_DataSets_RelationDatasetId",
                table: "DataSetRelationships",
                column: "RelationDatasetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit");

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes every constraint Up added first, because the columns and indexes they
            // depend on are dropped or renamed in the following steps.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ChildRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_ParentRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetChildFiel~",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_RelationDatasetParentFie~",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetRelationships_DataSets_RelationDatasetId",
                table: "DataSetRelationships",
                schema: "BusinessKit");

            // This index is dropped while its column stays, since RelationDatasetId is not a
            // column Up added.
            migrationBuilder.DropIndex(
              name: "IX_DataSetRelationships_RelationDatasetId",
              table: "DataSetRelationships",
              schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_ChildRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_ParentRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            // Dropping these columns discards any relationship ids set in them since Up ran.
            migrationBuilder.DropColumn(
                name: "ChildRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "ParentRelationshipId",
                table: "DataSetFields",
                schema: "BusinessKit");

            // Parent goes back to the suffixed name and child to the unsuffixed one, mirroring Up.
            // This way the original keys re-added below attach to the same data.
            migrationBuilder.RenameColumn(
                name: "RelationDatasetParentFieldRelationshipId",
                table: "DataSetFields",
                newName: "DataSetRelationshipId1",
                schema: "BusinessKit");

            migrationBuilder.RenameColumn(
                name: "RelationDatasetChildFieldRelationshipId",
                table: "DataSetFields",
                newName: "DataSetRelationshipId",
                schema: "BusinessKit");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFields_RelationDatasetParentFieldRelationshipId",
                table: "DataSetFields",
                newName: "IX_DataSetFields_DataSetRelationshipId1",
                schema: "BusinessKit");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFields_RelationDatasetChildFieldRelationshipId",
                table: "DataSetFields",
                newName: "IX_DataSetFields_DataSetRelationshipId",
                schema: "BusinessKit");

            // These array columns come back with null in every existing row, because the ids Up
            // dropped are not restored.
            migrationBuilder.AddColumn<List<Guid>>(
                name: "ChildFieldIds",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<List<Guid>>(
                name: "ParentFieldIds",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<List<Guid>>(
                name: "RelationDatasetChildFieldIds",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<List<Guid>>(
                name: "RelationDatasetParentFieldIds",
                table: "DataSetRelationships",
                type: "uuid[]",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            // The two original keys are recreated without onDelete, so they get NoAction instead
            // of the Restrict that Up gave their renamed forms.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId",
                table: "DataSetFields",
                column: "DataSetRelationshipId",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit");


            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSetRelationships_DataSetRelationshipId1",
                table: "DataSetFields",
                column: "DataSetRelationshipId1",
                principalTable: "DataSetRelationships",
                principalColumn: "Id",
                schema: "BusinessKit",
                principalSchema: "BusinessKit");

        }
    }
}
