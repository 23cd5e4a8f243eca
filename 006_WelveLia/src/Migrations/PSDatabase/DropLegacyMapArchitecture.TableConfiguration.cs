/*
 * Private helpers set the composite primary key and cascading foreign keys on four link tables as
 * they are created by this migration. Each takes the table builder for a generic column type and
 * declares constraints against tables in the BusinessKit schema. Each is meant to run inside a
 * CreateTable call, after its columns are defined, because the key and foreign-key lambdas select
 * members of those column types.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class DropLegacyMapArchitecture : Migration
    {
        /// <summary>
        /// Links callouts to property templates, so each pair of ids is one association.
        /// </summary>
        private void ConfigureCalloutPropertyTemplateTable(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<CalloutPropertyTemplateColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
        {
            // The key spans both ids, so a pair such as (CalloutsId 5, PropertyTemplatesId 7) can
            // be stored once, while either id may repeat with other partners.
            table.PrimaryKey("PK_CalloutPropertyTemplate", x => new { x.CalloutsId, x.PropertyTemplatesId });
            // With cascade, deleting Callout 5 also removes every row here whose CalloutsId is 5.
            table.ForeignKey(
                name: "FK_CalloutPropertyTemplate_Callout_CalloutsId",
                column: x => x.CalloutsId,
                principalTable: "Callout",
                principalColumn: "Id",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
            // The constraint name is used exactly as written, including its final character, so
            // any later drop by name must match it.
            table.ForeignKey(
                name: "FK_CalloutPropertyTemplate_PropertyTemplates_PropertyTemplates~",
                column: x => x.PropertyTemplatesId,
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Only one of the two key columns gets a foreign key here; UserId has no constraint, so
        /// nothing removes a row here when a user is removed.
        /// </summary>
        private void ConfigureUserFavoriteMapsTable(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<UserFavoriteMapColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
        {
            // A user can mark a given map hierarchy as a favorite once, since the pair is the key.
            table.PrimaryKey("PK_UserFavoriteMaps", x => new { x.UserId, x.MapHierarchyId });
            // The principal column is MapId rather than Id, so MapHierarchyId must hold a
            // MapHierarchies MapId value.
            table.ForeignKey(
                name: "FK_UserFavoriteMaps_MapHierarchies_MapHierarchyId",
                column: x => x.MapHierarchyId,
                principalTable: "MapHierarchies",
                principalColumn: "MapId",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Both sides cascade, so deleting either a dynamic cell or a property clears their links.
        /// </summary>
        private void ConfigureDynamicCellPropertyTable(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<DynamicCellPropertyColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
        {
            // The pair of cell id and property id is unique; duplicates fail the insert.
            table.PrimaryKey("PK_DynamicCellProperty", x => new { x.KeyCellsId, x.PropertiesId });
            table.ForeignKey(
                name: "FK_DynamicCellProperty_DynamicCells_KeyCellsId",
                column: x => x.KeyCellsId,
                principalTable: "DynamicCells",
                principalColumn: "Id",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
            table.ForeignKey(
                name: "FK_DynamicCellProperty_Property_PropertiesId",
                column: x => x.PropertiesId,
                principalTable: "Property",
                principalColumn: "Id",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Same shape as the dynamic cell link, with file entities in place of cells.
        /// </summary>
        private void ConfigureFileEntityPropertyTable(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<FileEntityPropertyColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
        {
            // Composite key over both ids prevents the same file and property being linked twice.
            table.PrimaryKey("PK_FileEntityProperty", x => new { x.FileEntitiesId, x.PropertiesId });
            table.ForeignKey(
                name: "FK_FileEntityProperty_FileEntities_FileEntitiesId",
                column: x => x.FileEntitiesId,
                principalTable: "FileEntities",
                principalColumn: "Id",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
            // Property deletions cascade here too, so one Property row can drive removals in both
            // this table and DynamicCellProperty.
            table.ForeignKey(
                name: "FK_FileEntityProperty_Property_PropertiesId",
                column: x => x.PropertiesId,
                principalTable: "Property",
                principalColumn: "Id",
                principalSchema: "BusinessKit",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
