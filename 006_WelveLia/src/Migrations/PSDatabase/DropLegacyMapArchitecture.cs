/*
 * Retires a legacy map data model from a PostgreSQL database, running as one Entity Framework Core
 * migration step. Up first removes every foreign key, view and materialized view that ties
 * surviving tables to the legacy tables. It then rewrites or deletes the rows that depend on them,
 * drops the legacy tables from the leaves up, and strips the columns and indexes that referenced
 * them. Finally it rebuilds the keys that remain valid so they point at ProcessModeling.Maps. The
 * order matters: each later step assumes the constraints and rows removed by the earlier ones are
 * already gone.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260916051030_DropLegacyMapArchitecture")]
    public partial class DropLegacyMapArchitecture : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These foreign keys from surviving BusinessKit tables into Maps, Nodes and
            // MapHierarchies are dropped by name first, so the data deletes and table drops below
            // cannot be blocked by them; FK_ApprovalProcesses_Maps_MapId is created again near the
            // end.
            migrationBuilder.DropForeignKey(
                name: "FK_ApprovalProcesses_Maps_MapId",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_ApprovalProcesses_Nodes_NodeId",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_EntityAccessRequests_MapHierarchies_MapHierarchyAccessReque~",
                table: "EntityAccessRequests",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_EntityShares_MapHierarchies_MapId",
                table: "EntityShares",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_EntityShares_Maps_MapShare_MapId",
                table: "EntityShares",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecordSeriesList_Nodes_RecordedProcessId",
                table: "TaskRecordSeriesList",
                schema: "BusinessKit");

            migrationBuilder.Sql(
                """
                DO $$
                DECLARE
                    legacy_tables text[] := ARRAY[
                        'Nodes', 'Connectors', 'ConnectorInfo', 'ConnectorWaypoint', 'Callout', 'Styling',
                        'Property', 'MapHierarchies', 'UserFavoriteMaps', 'FileEntities', 'FileData',
                        'NodeIdMappings', 'PropertyIdMappings', 'MapMigrationProgress', 'DataSetProperties'];
                    dependent_view record;
                    dependent_key record;
                BEGIN
                    FOR dependent_view IN
                        SELECT DISTINCT view_schema.nspname AS schema_name, view_class.relname AS view_name,
                               view_class.relkind AS view_kind
                        FROM pg_depend
                        JOIN pg_rewrite ON pg_rewrite.oid = pg_depend.objid
                        JOIN pg_class view_class ON view_class.oid = pg_rewrite.ev_class
                            AND view_class.relkind IN ('v', 'm')
                        JOIN pg_namespace view_schema ON view_schema.oid = view_class.relnamespace
                        JOIN pg_class source_class ON source_class.oid = pg_depend.refobjid
                        JOIN pg_namespace source_schema ON source_schema.oid = source_class.relnamespace
                        WHERE source_schema.nspname IN ('BusinessKit', 'Storage')
                          AND source_class.relname = ANY(legacy_tables)
                          AND view_class.relname <> source_class.relname
                    LOOP
                        RAISE NOTICE 'Удаляю представление %.% над таблицами старой архитектуры',
                            dependent_view.schema_name, dependent_view.view_name;
                        EXECUTE format(CASE WHEN dependent_view.view_kind = 'm'
                                            THEN 'DROP MATERIALIZED VIEW IF EXISTS %I.%I CASCADE'
                                            ELSE 'DROP VIEW IF EXISTS %I.%I CASCADE' END,
                            dependent_view.schema_name, dependent_view.view_name);
                    END LOOP;

                    FOR dependent_key IN
                        SELECT child_schema.nspname AS schema_name,
                               child_class.relname AS table_name,
                               pg_constraint.conname AS constraint_name
                        FROM pg_constraint
                        JOIN pg_class child_class ON child_class.oid = pg_constraint.conrelid
                        JOIN pg_namespace child_schema ON child_schema.oid = child_class.relnamespace
                        JOIN pg_class source_class ON source_class.oid = pg_constraint.confrelid
                        JOIN pg_namespace source_schema ON source_schema.oid = source_class.relnamespace
                        WHERE pg_constraint.contype = 'f'
                          AND source_schema.nspname IN ('BusinessKit', 'Storage')
                          AND source_class.relname = ANY(legacy_tables)
                          AND NOT (child_schema.nspname IN ('BusinessKit', 'Storage')
                                   AND child_class.relname = ANY(legacy_tables))
                    LOOP
                        RAISE NOTICE 'Снимаю внешний ключ %.%.% на таблицы старой архитектуры',
                            dependent_key.schema_name, dependent_key.table_name, dependent_key.constraint_name;
                        EXECUTE format('ALTER TABLE %I.%I DROP CONSTRAINT %I',
                            dependent_key.schema_name, dependent_key.table_name, dependent_key.constraint_name);
                    END LOOP;
                END $$;
                """,
                suppressTransaction: false);

            // Shares of the map_hierarchy kind would point at nothing once MapHierarchies is
            // dropped, so they are removed before the table goes.
            migrationBuilder.Sql(
                """
                DELETE FROM "BusinessKit"."EntityShares" WHERE discriminator = 'map_hierarchy';
                """,
                suppressTransaction: false);

            // Access requests of the map_hierarchy kind are removed for the same reason, ahead of
            // dropping MapHierarchyAccessRequest_MapId.
            migrationBuilder.Sql(
                """
                DELETE FROM "BusinessKit"."EntityAccessRequests" WHERE discriminator = 'map_hierarchy';
                """,
                suppressTransaction: false);

            // For rows of the map kind, the id moves from MapShare_MapId into MapId before
            // MapShare_MapId is dropped, and before the new FK_EntityShares_Maps_MapId is checked
            // against MapId. For example, a map share whose MapShare_MapId is X ends up with MapId
            // = X.
            migrationBuilder.Sql(
                """
                UPDATE "BusinessKit"."EntityShares"
                SET "MapId" = "MapShare_MapId"
                WHERE discriminator = 'map';
                """,
                suppressTransaction: false);

            // Approval processes with no MapId are deleted here because the AlterColumn below
            // makes MapId NOT NULL, and those rows would otherwise block that change.
            migrationBuilder.Sql(
                """
                DELETE FROM "BusinessKit"."ApprovalProcesses"
                WHERE "MapId" IS NULL;
                """,
                suppressTransaction: false);

            // Access rule resources whose type is 'E2EProcesses' are deleted outright rather than
            // remapped.
            migrationBuilder.Sql(
                """
                DELETE FROM "BusinessKit"."AccessRuleResources"
                WHERE "AccessRuleResourceType" = 'E2EProcesses';
                """,
                suppressTransaction: false);

            // Dependent tables are dropped before the tables they reference, because the foreign
            // keys among legacy tables were kept by the DO block and would reject dropping a
            // referenced table first.
            migrationBuilder.DropTable(name: "CalloutPropertyTemplate", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "ConnectorInfo", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "ConnectorWaypoint", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "DataSetProperties", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "DynamicCellProperty", schema: "BusinessKit");
            // FileData lives in the Storage schema, unlike the rest of this batch.
            migrationBuilder.DropTable(name: "FileData", schema: "Storage");
            migrationBuilder.DropTable(name: "FileEntityProperty", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "MapMigrationProgress", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "NodeIdMappings", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "PropertyIdMappings", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "PropertyStorageFile", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "UserFavoriteMaps", schema: "BusinessKit");
            // From here the drops reach the referenced legacy tables, after everything that
            // pointed at them is gone; Nodes and Styling come last.
            migrationBuilder.DropTable(name: "Callout", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "Connectors", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "FileEntities", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "Property", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "MapHierarchies", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "Nodes", schema: "BusinessKit");
            migrationBuilder.DropTable(name: "Styling", schema: "BusinessKit");

            // The primary key of ProcessModeling.UserFavoriteMaps is dropped so it can be added
            // again below on (UserId, MapId) under the name without the trailing 1.
            migrationBuilder.DropPrimaryKey(
                name: "PK_UserFavoriteMaps1",
                table: "UserFavoriteMaps",
                schema: "ProcessModeling");

            // These indexes cover columns dropped further down, so they are removed first.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecordSeriesList_RecordedProcessId",
                table: "TaskRecordSeriesList",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_EntityShares_MapShare_MapId_Role_SharedTo",
                table: "EntityShares",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_EntityAccessRequests_MapHierarchyAccessRequest_MapId_Role_R~",
                table: "EntityAccessRequests",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalProcesses_NodeId",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            // MigrationRun loses these six columns along with all values stored in them.
            migrationBuilder.DropColumn(
                name: "AvgMapDurationMs",
                table: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "CurrentPhase",
                table: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "IsCancellationRequested",
                table: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "IsPaused",
                table: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "MaxRetryCount",
                table: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "Parameters",
                table: "MigrationRun",
                schema: "BusinessKit");

            // MapShare_MapId is dropped only now, after the UPDATE above has copied its values
            // into MapId.
            migrationBuilder.DropColumn(
                name: "MapShare_MapId",
                table: "EntityShares",
                schema: "BusinessKit");

            // This column was the target of the FK dropped at the start, and its hierarchy rows
            // were already deleted.
            migrationBuilder.DropColumn(
                name: "MapHierarchyAccessRequest_MapId",
                table: "EntityAccessRequests",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "CoEditors",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            // NodeId is dropped after its foreign key and its index were removed above.
            migrationBuilder.DropColumn(
                name: "NodeId",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "NodeVersion",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            // This change succeeds only because rows with a null MapId were deleted earlier in the
            // same migration.
            migrationBuilder.AlterColumn<Guid>(
                name: "MapId",
                table: "ApprovalProcesses",
                schema: "BusinessKit",
                type: "uuid",
                nullable: false,
                oldClrType: typeof(Guid),
                oldType: "uuid",
                oldNullable: true,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // The primary key is recreated as a composite of UserId and MapId, so each user can
            // hold each map as a favorite at most once.
            migrationBuilder.AddPrimaryKey(
                name: "PK_UserFavoriteMaps",
                table: "UserFavoriteMaps",
                columns: new[] { "UserId", "MapId" },
                schema: "ProcessModeling");

            // Approval processes now reference ProcessModeling.Maps with cascade, so deleting a
            // map deletes its approval processes.
            migrationBuilder.AddForeignKey(
                name: "FK_ApprovalProcesses_Maps_MapId",
                table: "ApprovalProcesses",
                column: "MapId",
                principalTable: "Maps",
                schema: "BusinessKit",
                principalSchema: "ProcessModeling",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The new key checks every non-null MapId in EntityShares against
            // ProcessModeling.Maps, and deleting a map cascades to its shares.
            migrationBuilder.AddForeignKey(
                name: "FK_EntityShares_Maps_MapId",
                table: "EntityShares",
                column: "MapId",
                principalTable: "Maps",
                schema: "BusinessKit",
                principalSchema: "ProcessModeling",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
