/*
 * An Entity Framework Core migration for PSDatabaseContext that deletes the Map, Map3D and related
 * tables and replaces PropertyStorageFile with a table pairing storage files with properties. Up
 * drops the Map indexes, then the tables, then recreates PropertyStorageFile in the BusinessKit
 * schema with its keys and index. Down reshapes PropertyStorageFile back to a link on MapEntitieId
 * but does not recreate the dropped Map tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <summary>
/// Removes the legacy Map / MapEntity / Map3dEntity / MapExternalData / MapExternalGuest
/// architecture and rebuilds the PropertyStorageFile link table.
/// </summary>
[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260916051030_DropLegacyMapArchitecture")]
public partial class DropLegacyMapArchitecture : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    #region Parent Schema

    /// <summary>
    /// Indexes go first, then tables, so each index is removed while its table still exists.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ### Indexes on Map tables
        migrationBuilder.DropIndex(name: "IX_MapSettings_MapId", table: "MapSettings");
        migrationBuilder.DropIndex(name: "IX_MapGroupMap_MapsId", table: "MapGroupMap");
        migrationBuilder.DropIndex(name: "IX_MapExternalGuest_UserId", table: "MapExternalGuest");
        migrationBuilder.DropIndex(name: "IX_MapExternalGuest_MapExternalDataId", table: "MapExternalGuest");
        migrationBuilder.DropIndex(name: "IX_MapEntitie_MapId", table: "MapEntitie");
        migrationBuilder.DropIndex(name: "IX_MapConnection_MapId", table: "MapConnection");
        migrationBuilder.DropIndex(name: "IX_MapConnection_DownstreamMapEntityId", table: "MapConnection");
        migrationBuilder.DropIndex(name: "IX_MapConnection_UpstreamMapEntityId", table: "MapConnection");
        migrationBuilder.DropIndex(name: "IX_Map3DExternalData_Map3DEntitieId", table: "Map3DExternalData");
        migrationBuilder.DropIndex(name: "IX_Map3DEntitie_MapComponentKitId", table: "Map3DEntitie");
        migrationBuilder.DropIndex(name: "IX_Map3DEntitie_Map3DId", table: "Map3DEntitie");

        // ### Tables
        migrationBuilder.DropTable(name: "MapSettings");
        // Tables holding MapId or Map3DId columns are dropped before Map and Map3D, so rows that
        // point at those tables are gone before the tables they name.
        migrationBuilder.DropTable(name: "MapGroupMap");
        migrationBuilder.DropTable(name: "MapExternalGuest");
        migrationBuilder.DropTable(name: "MapExternalData");
        migrationBuilder.DropTable(name: "MapEntitie");
        migrationBuilder.DropTable(name: "MapConnection");
        migrationBuilder.DropTable(name: "Map3DExternalData");
        migrationBuilder.DropTable(name: "Map3DSettings");
        migrationBuilder.DropTable(name: "Map3DEntitie");
        migrationBuilder.DropTable(name: "Map");
        migrationBuilder.DropTable(name: "Map3D");

        // ### PropertyStorageFile — rebuilt as a link table keyed by
        // ### StorageFilesId and UsedPropertiesId.
        migrationBuilder.DropTable(
            name: "PropertyStorageFile");

        // Dropping and recreating the table, rather than altering it, discards every row the old
        // table held.
        migrationBuilder.CreateTable(
            name: "PropertyStorageFile",
            schema: "BusinessKit",
            columns: table => new
            {
                StorageFilesId = table.Column<Guid>(type: "uuid", nullable: false),
                UsedPropertiesId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // The composite key allows each file and property pair at most once; adding the
                // same pair twice fails.
                table.PrimaryKey("PK_PropertyStorageFile", x => new { x.StorageFilesId, x.UsedPropertiesId });
                // With Cascade, deleting a Property or StorageFiles row also deletes its link
                // rows, so no link survives its file or property.
                table.ForeignKey(
                    name: "FK_PropertyStorageFile_Property_UsedPropertiesId",
                    column: x => x.UsedPropertiesId,
                    principalSchema: "BusinessKit",
                    principalTable: "Property",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_PropertyStorageFile_StorageFiles_StorageFilesId",
                    column: x => x.StorageFilesId,
                    principalSchema: "BusinessKit",
                    principalTable: "StorageFiles",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // StorageFilesId leads the primary key, so a search by property alone needs this separate
        // index.
        migrationBuilder.CreateIndex(
            name: "IX_PropertyStorageFile_UsedPropertiesId",
            schema: "BusinessKit",
            table: "PropertyStorageFile",
            column: "UsedPropertiesId");
    }

    /// <summary>
    /// Each step undoes the rebuilt link table in an order that lets the next step succeed.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Every row is cleared first, so no existing row needs a value for the non-nullable
        // MapEntitieId column added below or has to satisfy the new unique index and foreign key.
        migrationBuilder.Sql(
            "DELETE FROM \"PropertyStorageFile\";");

        // Both foreign keys go before the key, index and column they use are removed.
        migrationBuilder.DropForeignKey(
            name: "FK_PropertyStorageFile_Property_UsedPropertiesId",
            table: "PropertyStorageFile");

        migrationBuilder.DropForeignKey(
            name: "FK_PropertyStorageFile_StorageFiles_StorageFilesId",
            table: "PropertyStorageFile");

        // The composite key includes UsedPropertiesId, so it must be dropped before that column.
        migrationBuilder.DropPrimaryKey(
            name: "PK_PropertyStorageFile",
            table: "PropertyStorageFile");

        migrationBuilder.DropIndex(
            name: "IX_PropertyStorageFile_UsedPropertiesId",
            table: "PropertyStorageFile");

        // StorageFilesId is kept; only the property side of each pair is replaced.
        migrationBuilder.DropColumn(
            name: "UsedPropertiesId",
            table: "PropertyStorageFile");

        // No default value is given, which is why the table has to be empty when this runs.
        migrationBuilder.AddColumn<Guid>(
            name: "MapEntitieId",
            table: "PropertyStorageFile",
            type: "uuid",
            nullable: false);

        // The unique index allows each MapEntitieId and StorageFilesId pair only once, like the
        // composite key it replaces.
        migrationBuilder.CreateIndex(
            name: "IX_PropertyStorageFile_MapEntitieId_StorageFilesId",
            table: "PropertyStorageFile",
            columns: new[] { "MapEntitieId", "StorageFilesId" },
            unique: true);

        // NoAction means the database refuses to delete a MapEntitie row while link rows still
        // reference it, instead of cascading.
        migrationBuilder.AddForeignKey(
            name: "FK_PropertyStorageFile_MapEntitie_MapEntitieId",
            table: "PropertyStorageFile",
            column: "MapEntitieId",
            principalTable: "MapEntitie",
            principalColumn: "Id",
            onDelete: ReferentialAction.NoAction
        );
    }

    #endregion    
}
