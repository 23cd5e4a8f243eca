/*
 * Removes per-tenant partitioning from the PSDatabaseContext schema in one forward migration. Up
 * first runs a PostgreSQL DO block that checks each table in a non-system schema with a TenantId
 * column, and aborts the migration if any row holds a non-null tenant value other than the uuid
 * bound in that check, so rows of several tenants are never merged. After that guard passes, it
 * drops the Identity team tables, then the TenantId indexes, then the TenantId columns along with
 * Users.ActiveTeamId, and finally builds replacement indexes without the tenant column. The index
 * drops must precede the column drops, and the new indexes can only be built once the old ones and
 * the columns are gone.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260908091335_RemoveTenantId")]
    public partial class RemoveTenantId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"DO $$
DECLARE
    affected record;
    non_empty bigint;
BEGIN
    FOR affected IN
        SELECT table_schema, table_name
        FROM information_schema.columns
        WHERE column_name = 'TenantId'
          AND table_schema NOT IN ('pg_catalog', 'information_schema')
    LOOP
        EXECUTE format(
            'SELECT count(*) FROM %I.%I WHERE ""TenantId"" IS NOT NULL AND ""TenantId"" <> $1',
            affected.table_schema, affected.table_name)
        INTO non_empty
        USING '00000000-0000-0000-0000-000000000000'::uuid;

        IF non_empty > 0 THEN
            RAISE EXCEPTION
                'Таблица %.% содержит % записей с непустым TenantId. Миграция остановлена: данные нескольких тенантов схлопывать нельзя.',
                affected.table_schema, affected.table_name, non_empty;
        END IF;
    END LOOP;
END $$;");

            // Reached only if every count above was zero. For example, a table with 3 rows
            // carrying a different uuid gives non_empty = 3, so RAISE EXCEPTION fires with that
            // schema, table and count, and the Sql operation fails before this line. A table whose
            // TenantId values are all NULL gives 0, and the loop moves on. TeamMemberships is
            // dropped before Teams, so any foreign key it holds onto Teams is already gone when
            // Teams is dropped.
            migrationBuilder.DropTable(
                name: "TeamMemberships",
                schema: "Identity");

            // Teams goes after its membership table, because DropTable issues a plain DROP TABLE
            // without CASCADE, and PostgreSQL refuses that while another table still depends on
            // it.
            migrationBuilder.DropTable(
                name: "Teams",
                schema: "Identity");

            // Each TenantId index is dropped explicitly while its column still exists. PostgreSQL
            // removes an index on its own when a column it covers is dropped, so moving these
            // DropIndex calls after the DropColumn calls below would fail with a missing-index
            // error. Each name must match the stored index name exactly.
            migrationBuilder.DropIndex(
                name: "IX_ValueTemplate_TenantId",
                schema: "BusinessKit",
                table: "ValueTemplate");

            migrationBuilder.DropIndex(
                name: "IX_Styling_TenantId",
                schema: "BusinessKit",
                table: "Styling");

            migrationBuilder.DropIndex(
                name: "IX_StructureNode_TenantId",
                schema: "BusinessKit",
                table: "StructureNode");

            migrationBuilder.DropIndex(
                name: "IX_StorageFolders_TenantId",
                schema: "BusinessKit",
                table: "StorageFolders");

            // This composite index over TenantId and SystemKey is replaced near the end by
            // IX_StorageFolders_SystemKey, which covers SystemKey alone.
            migrationBuilder.DropIndex(
                name: "IX_StorageFolders_TenantId_SystemKey",
                schema: "BusinessKit",
                table: "StorageFolders");

            migrationBuilder.DropIndex(
                name: "IX_StorageFiles_TenantId",
                schema: "BusinessKit",
                table: "StorageFiles");

            // The EventStore tables (Snapshots, PublishedVersions, ProjectionOutbox, Events,
            // Branches) lose their tenant index in the same pass as the BusinessKit and
            // ProcessModeling tables, so each call names its schema explicitly.
            migrationBuilder.DropIndex(
                name: "IX_Snapshots_TenantId",
                schema: "EventStore",
                table: "Snapshots");

            migrationBuilder.DropIndex(
                name: "IX_RegulationTemplates_TenantId",
                schema: "BusinessKit",
                table: "RegulationTemplates");

            migrationBuilder.DropIndex(
                name: "IX_QueryTemplate_TenantId",
                schema: "BusinessKit",
                table: "QueryTemplate");

            migrationBuilder.DropIndex(
                name: "IX_PublishedVersions_TenantId",
                schema: "EventStore",
                table: "PublishedVersions");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_TenantId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_Property_TenantId",
                schema: "BusinessKit",
                table: "Property");

            migrationBuilder.DropIndex(
                name: "IX_ProjectionOutbox_TenantId",
                schema: "EventStore",
                table: "ProjectionOutbox");

            migrationBuilder.DropIndex(
                name: "IX_OrgStructTemplates_TenantId",
                schema: "BusinessKit",
                table: "OrgStructTemplates");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationalStructure_TenantId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            // The Name plus TenantId index goes here, and a unique index on Name alone is created
            // at the end. After that, a Name may appear only once in the whole table instead of
            // once per tenant value.
            migrationBuilder.DropIndex(
                name: "IX_Notations_Name_TenantId",
                schema: "BusinessKit",
                table: "Notations");

            migrationBuilder.DropIndex(
                name: "IX_Notations_TenantId",
                schema: "BusinessKit",
                table: "Notations");

            migrationBuilder.DropIndex(
                name: "IX_NotationElementStyles_TenantId",
                schema: "BusinessKit",
                table: "NotationElementStyles");

            migrationBuilder.DropIndex(
                name: "IX_NotationElements_TenantId",
                schema: "BusinessKit",
                table: "NotationElements");

            migrationBuilder.DropIndex(
                name: "IX_NodeTemplates_TenantId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_TenantId",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropIndex(
                name: "IX_NodeFormTemplates_TenantId",
                schema: "BusinessKit",
                table: "NodeFormTemplates");

            // After the tenant column is gone, the left/right field pair is re-indexed without it
            // as IX_ModelRelationships_LeftFieldId_RightFieldId, which is unique on the pair
            // alone.
            migrationBuilder.DropIndex(
                name: "IX_ModelRelationships_LeftFieldId_RightFieldId_TenantId",
                schema: "BusinessKit",
                table: "ModelRelationships");

            // The plain TenantId index on the same table is a separate object and needs its own
            // drop, even though the composite one above also contained TenantId.
            migrationBuilder.DropIndex(
                name: "IX_ModelRelationships_TenantId",
                schema: "BusinessKit",
                table: "ModelRelationships");

            migrationBuilder.DropIndex(
                name: "IX_Maps_TenantId",
                schema: "ProcessModeling",
                table: "Maps");

            migrationBuilder.DropIndex(
                name: "IX_MapHierarchies_TenantId",
                schema: "BusinessKit",
                table: "MapHierarchies");

            migrationBuilder.DropIndex(
                name: "IX_MapComments_TenantId",
                schema: "ProcessModeling",
                table: "MapComments");

            migrationBuilder.DropIndex(
                name: "IX_LevelSettings_TenantId",
                schema: "BusinessKit",
                table: "LevelSettings");

            migrationBuilder.DropIndex(
                name: "IX_Groups_TenantId",
                schema: "BusinessKit",
                table: "Groups");

            migrationBuilder.DropIndex(
                name: "IX_Events_TenantId",
                schema: "EventStore",
                table: "Events");

            migrationBuilder.DropIndex(
                name: "IX_DynamicTableTags_TenantId",
                schema: "BusinessKit",
                table: "DynamicTableTags");

            // The tag tables follow the Notations pattern. The TenantId plus Name index goes, and
            // a unique Name index is created last, so two DynamicTableTags rows named X would make
            // that later CreateIndex fail.
            migrationBuilder.DropIndex(
                name: "IX_DynamicTableTags_TenantId_Name",
                schema: "BusinessKit",
                table: "DynamicTableTags");

            migrationBuilder.DropIndex(
                name: "IX_DynamicTables_TenantId",
                schema: "BusinessKit",
                table: "DynamicTables");

            migrationBuilder.DropIndex(
                name: "IX_DynamicTableNode_TenantId",
                schema: "BusinessKit",
                table: "DynamicTableNode");

            migrationBuilder.DropIndex(
                name: "IX_DynamicFields_TenantId",
                schema: "BusinessKit",
                table: "DynamicFields");

            migrationBuilder.DropIndex(
                name: "IX_DynamicCells_TenantId",
                schema: "BusinessKit",
                table: "DynamicCells");

            migrationBuilder.DropIndex(
                name: "IX_DataSetTags_TenantId",
                schema: "BusinessKit",
                table: "DataSetTags");

            // The DataSetTags counterpart of the DynamicTableTags change. Its replacement is
            // IX_DataSetTags_Name, unique on Name.
            migrationBuilder.DropIndex(
                name: "IX_DataSetTags_TenantId_Name",
                schema: "BusinessKit",
                table: "DataSetTags");

            migrationBuilder.DropIndex(
                name: "IX_DataSets_TenantId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropIndex(
                name: "IX_DataSetRelationships_TenantId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropIndex(
                name: "IX_DataSetPropertyTemplates_TenantId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_DataSetProperties_TenantId",
                schema: "BusinessKit",
                table: "DataSetProperties");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_TenantId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropIndex(
                name: "IX_ConnectorWaypoint_TenantId",
                schema: "BusinessKit",
                table: "ConnectorWaypoint");

            migrationBuilder.DropIndex(
                name: "IX_Connectors_TenantId",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropIndex(
                name: "IX_Chats_TenantId",
                schema: "BusinessKit",
                table: "Chats");

            migrationBuilder.DropIndex(
                name: "IX_ChatAis_TenantId",
                schema: "BusinessKit",
                table: "ChatAis");

            migrationBuilder.DropIndex(
                name: "IX_ChatAiMessages_TenantId",
                schema: "BusinessKit",
                table: "ChatAiMessages");

            // The single-column NotationId index is dropped with no same-named replacement. The
            // unique composite index created at the end has NotationId as its leading column, and
            // a B-tree index can serve lookups on its leading column alone.
            migrationBuilder.DropIndex(
                name: "IX_CanvasPropertyDisplaySettings_NotationId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings");

            migrationBuilder.DropIndex(
                name: "IX_CanvasPropertyDisplaySettings_TenantId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings");

            // This name is 63 characters, PostgreSQL's identifier length limit, and EF Core
            // truncates longer generated names and marks the cut with a tilde. The string must
            // match that stored name character for character, or DROP INDEX fails.
            migrationBuilder.DropIndex(
                name: "IX_CanvasPropertyDisplaySettings_TenantId_NotationId_LevelSett~",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings");

            migrationBuilder.DropIndex(
                name: "IX_CanvasPropertyDisplayItems_TenantId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplayItems");

            migrationBuilder.DropIndex(
                name: "IX_Callout_TenantId",
                schema: "BusinessKit",
                table: "Callout");

            migrationBuilder.DropIndex(
                name: "IX_Branches_TenantId",
                schema: "EventStore",
                table: "Branches");

            // ApprovalTemplates has two name indexes that include TenantId. Both are rebuilt at
            // the end as two independent unique indexes, one on ApprovalName and one on
            // TemplateName.
            migrationBuilder.DropIndex(
                name: "IX_ApprovalTemplates_ApprovalName_TenantId",
                schema: "BusinessKit",
                table: "ApprovalTemplates");

            // The TemplateName counterpart of the previous drop. The ApprovalName and TemplateName
            // indexes do not depend on each other, so their relative order only affects
            // readability.
            migrationBuilder.DropIndex(
                name: "IX_ApprovalTemplates_TemplateName_TenantId",
                schema: "BusinessKit",
                table: "ApprovalTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalTemplates_TenantId",
                schema: "BusinessKit",
                table: "ApprovalTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStages_TenantId",
                schema: "BusinessKit",
                table: "ApprovalStages");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStageRuns_TenantId",
                schema: "BusinessKit",
                table: "ApprovalStageRuns");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStageDeputies_TenantId",
                schema: "BusinessKit",
                table: "ApprovalStageDeputies");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStageApprovers_TenantId",
                schema: "BusinessKit",
                table: "ApprovalStageApprovers");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalProcessHistories_TenantId",
                schema: "BusinessKit",
                table: "ApprovalProcessHistories");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalProcesses_TenantId",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalApproverRuns_TenantId",
                schema: "BusinessKit",
                table: "ApprovalApproverRuns");

            migrationBuilder.DropIndex(
                name: "IX_AllocationSettings_TenantId",
                schema: "ProcessModeling",
                table: "AllocationSettings");

            migrationBuilder.DropIndex(
                name: "IX_AllocationEntries_TenantId",
                schema: "ProcessModeling",
                table: "AllocationEntries");

            migrationBuilder.DropIndex(
                name: "IX_AiSessions_TenantId",
                schema: "BusinessKit",
                table: "AiSessions");

            migrationBuilder.DropIndex(
                name: "IX_AiSessionMessages_TenantId",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            // Column drops start here, after every listed index touching TenantId in these tables
            // has been removed. Dropping a column discards its stored values, and the guard has
            // already confirmed that each one was NULL or the bound uuid.
            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ValueTemplate");

            // ActiveTeamId on Identity.Users is the only dropped column that is not TenantId. It
            // goes after the Teams table, and no index on it is dropped in this method.
            migrationBuilder.DropColumn(
                name: "ActiveTeamId",
                schema: "Identity",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Styling");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "StructureNode");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "StorageFolders");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "StorageFiles");

            // The EventStore column drops remove the tenant values kept with snapshots, published
            // versions, outbox rows, events and branches, in the same step as the business tables.
            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "EventStore",
                table: "Snapshots");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "RegulationTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "QueryTemplate");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "EventStore",
                table: "PublishedVersions");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Property");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "EventStore",
                table: "ProjectionOutbox");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "OrgStructTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Notations");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "NotationElementStyles");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "NotationElements");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "NodeFormTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ModelRelationships");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "ProcessModeling",
                table: "Maps");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "MapHierarchies");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "ProcessModeling",
                table: "MapComments");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "LevelSettings");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "EventStore",
                table: "Events");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DynamicTableTags");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DynamicTables");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DynamicTableNode");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DynamicFields");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DynamicCells");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetTags");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetProperties");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetFields");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ConnectorWaypoint");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Chats");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ChatAis");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ChatAiMessages");

            // CanvasPropertyDisplaySettings can lose TenantId only because all three of its
            // TenantId-related indexes were dropped earlier. The replacement over NotationId and
            // LevelSettingId is created after the column is gone.
            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplayItems");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "Callout");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "EventStore",
                table: "Branches");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalTemplates");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalStages");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalStageRuns");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalStageDeputies");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalStageApprovers");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalProcessHistories");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "ApprovalApproverRuns");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "ProcessModeling",
                table: "AllocationSettings");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "ProcessModeling",
                table: "AllocationEntries");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "AiSessions");

            // Last column drop. From here on, none of the listed tables has a TenantId column, so
            // the indexes below are built only over the columns that remain.
            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            // Replaces the dropped TenantId plus SystemKey index with one on SystemKey alone.
            // Unique is not set, so it stays non-unique and duplicate SystemKey values remain
            // allowed.
            migrationBuilder.CreateIndex(
                name: "IX_StorageFolders_SystemKey",
                schema: "BusinessKit",
                table: "StorageFolders",
                column: "SystemKey");

            // Creating a unique index scans the existing rows, and PostgreSQL raises an error if
            // two Notations rows share a Name. For example, two rows both named X that the old
            // index kept apart by different TenantId values would stop the migration here.
            migrationBuilder.CreateIndex(
                name: "IX_Notations_Name",
                schema: "BusinessKit",
                table: "Notations",
                column: "Name",
                unique: true);

            // Uses columns instead of column for a composite key. LeftFieldId comes first, so the
            // index also serves lookups by LeftFieldId alone, and each LeftFieldId, RightFieldId
            // pair may occur only once.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationships_LeftFieldId_RightFieldId",
                schema: "BusinessKit",
                table: "ModelRelationships",
                columns: new[] { "LeftFieldId", "RightFieldId" },
                unique: true);

            // Enforces one DynamicTableTags row per Name across the whole table, in place of the
            // dropped TenantId plus Name index.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTags_Name",
                schema: "BusinessKit",
                table: "DynamicTableTags",
                column: "Name",
                unique: true);

            // Same rule for DataSetTags: every Name must be distinct table-wide, or this
            // CreateIndex fails on existing data.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetTags_Name",
                schema: "BusinessKit",
                table: "DataSetTags",
                column: "Name",
                unique: true);

            // Allows at most one display-settings row per NotationId and LevelSettingId pair.
            // Because NotationId leads, this index also covers lookups that the dropped NotationId
            // index served.
            migrationBuilder.CreateIndex(
                name: "IX_CanvasPropertyDisplaySettings_NotationId_LevelSettingId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings",
                columns: new[] { "NotationId", "LevelSettingId" },
                unique: true);

            // ApprovalName becomes unique on its own across ApprovalTemplates, independent of
            // TemplateName.
            migrationBuilder.CreateIndex(
                name: "IX_ApprovalTemplates_ApprovalName",
                schema: "BusinessKit",
                table: "ApprovalTemplates",
                column: "ApprovalName",
                unique: true);

            // A separate unique index, so TemplateName must be distinct by itself, not just in
            // combination with ApprovalName. Two templates with different ApprovalName values but
            // the same TemplateName would fail here.
            migrationBuilder.CreateIndex(
                name: "IX_ApprovalTemplates_TemplateName",
                schema: "BusinessKit",
                table: "ApprovalTemplates",
                column: "TemplateName",
                unique: true);
        }
    }
}
