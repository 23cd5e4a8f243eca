/*
 * Schema migration for the context named in the DbContext attribute. Up adds eight columns to
 * three tables in the BusinessKit schema, and Down drops those same eight columns so the schema
 * returns to its prior shape. DataSets gains an ordering value and a flag. DataSetRelationships
 * gains three uuid references, and DataSetFields gains two uuid references and a flag. EF Core
 * runs Up when the migration is applied and Down when it is reverted, so any column added in one
 * needs a matching change in the other.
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
    [Migration("20250130124735_UpdateDatasetsFields")]
    public partial class UpdateDatasetsFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in DataSets get NULL and no default value is needed.
            migrationBuilder.AddColumn<int>(
                name: "DisplayOrder",
                schema: "BusinessKit",
                table: "DataSets",
                type: "integer",
                nullable: true);

            // Non-nullable, so defaultValue false is what lets the column be added to a table that
            // already has rows; every existing data set starts out unflagged.
            migrationBuilder.AddColumn<bool>(
                name: "IsAdditionalTable",
                schema: "BusinessKit",
                table: "DataSets",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The three relationship columns are plain nullable uuid columns. This migration adds
            // no foreign key or index for them, so the database does not check that the ids exist.
            migrationBuilder.AddColumn<Guid>(
                name: "RelationDatasetChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelationDatasetId",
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

            // Same pattern as the relationship columns: optional uuids with no constraint created
            // here.
            migrationBuilder.AddColumn<Guid>(
                name: "DatasetIdForCompositeForeignKey",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FieldIdForCompositeForeignKey",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: true);

            // Like IsAdditionalTable, existing field rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "IsPartOfCompositeForeignKey",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its data; applying Up again restores the column with NULL
            // or false, not the earlier values.
            migrationBuilder.DropColumn(
                name: "DisplayOrder",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "IsAdditionalTable",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "RelationDatasetChildFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "RelationDatasetId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "RelationDatasetParentFieldId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "DatasetIdForCompositeForeignKey",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "FieldIdForCompositeForeignKey",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "IsPartOfCompositeForeignKey",
                schema: "BusinessKit",
                table: "DataSetFields");
        }
    }
}
