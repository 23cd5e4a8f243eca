/*
 * Defines the Down step of the EnableRLS migration, which EF Core runs when this migration is
 * rolled back, and which returns the Identity and BusinessKit schemas to their earlier shape. The
 * step runs in a fixed order. It drops the Teams and TeamMemberships tables, then every TenantId
 * index in BusinessKit, then the TenantId columns and three Users columns. It then restores column
 * types on Users and ApprovalProcessHistories, and finally rebuilds four unique indexes that key
 * on business columns without TenantId. Each operation becomes PostgreSQL DDL, as the uuid, text,
 * json and character varying types show.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class EnableRLS : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back removes both tables together with every row they hold, so team and
            // membership data does not survive a Down followed by a new Up. TeamMemberships goes
            // first: if it holds a foreign key to Teams, PostgreSQL would refuse to drop Teams
            // while that reference still exists.
            migrationBuilder.DropTable(
                name: "TeamMemberships",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "Teams",
                schema: "Identity");

            // All TenantId indexes are dropped before any TenantId column. PostgreSQL drops an
            // index along with a column it covers, so if the columns went first, these DropIndex
            // calls would name indexes that no longer exist and the migration would stop with an
            // error.
            migrationBuilder.DropIndex(
                name: "IX_ValueTemplate_TenantId",
                table: "ValueTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Styling_TenantId",
                table: "Styling",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_StructureNode_TenantId",
                table: "StructureNode",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ReportTemplateSections_TenantId",
                table: "ReportTemplateSections",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ReportTemplates_TenantId",
                table: "ReportTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ReportTemplateElementProperties_TenantId",
                table: "ReportTemplateElementProperties",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_QueryTemplate_TenantId",
                table: "QueryTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_TenantId",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Property_TenantId",
                table: "Property",
                schema: "BusinessKit");

            // Notations carries two TenantId indexes, a composite one on Name and TenantId and a
            // single-column one on TenantId, and each must be dropped by its own name. Unlike
            // ModelRelationships, DynamicTableTags and ApprovalTemplates, Notations gets no index
            // on Name alone at the end of this method.
            migrationBuilder.DropIndex(
                name: "IX_Notations_Name_TenantId",
                table: "Notations",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Notations_TenantId",
                table: "Notations",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_NotationElementStyles_TenantId",
                table: "NotationElementStyles",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_NotationElements_TenantId",
                table: "NotationElements",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_NotationConnectorSettings_TenantId",
                table: "NotationConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_NodeTemplates_TenantId",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_TenantId",
                table: "Nodes",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_NodeFormTemplates_TenantId",
                table: "NodeFormTemplates",
                schema: "BusinessKit");

            // This composite index on the field pair plus TenantId is removed here. At the end of
            // the method it is replaced by a unique index on LeftFieldId and RightFieldId only,
            // built once the TenantId column is gone.
            migrationBuilder.DropIndex(
                name: "IX_ModelRelationships_LeftFieldId_RightFieldId_TenantId",
                table: "ModelRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ModelRelationships_TenantId",
                table: "ModelRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_LevelSettings_TenantId",
                table: "LevelSettings",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Groups_TenantId",
                table: "Groups",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DynamicTableTags_TenantId",
                table: "DynamicTableTags",
                schema: "BusinessKit");

            // The composite index on TenantId and Name goes away here. Its replacement, a unique
            // index on Name alone, is created at the end of the method.
            migrationBuilder.DropIndex(
                name: "IX_DynamicTableTags_TenantId_Name",
                table: "DynamicTableTags",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DynamicTables_TenantId",
                table: "DynamicTables",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DynamicTableNode_TenantId",
                table: "DynamicTableNode",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DynamicFields_TenantId",
                table: "DynamicFields",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_DynamicCells_TenantId",
                table: "DynamicCells",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ConnectorWaypoint_TenantId",
                table: "ConnectorWaypoint",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Connectors_TenantId",
                table: "Connectors",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Chats_TenantId",
                table: "Chats",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ChatAis_TenantId",
                table: "ChatAis",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ChatAiMessages_TenantId",
                table: "ChatAiMessages",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Callout_TenantId",
                table: "Callout",
                schema: "BusinessKit");

            // ApprovalTemplates has two composite indexes that pair a name column with TenantId.
            // Both are dropped here and each is rebuilt later on its name column alone.
            migrationBuilder.DropIndex(
                name: "IX_ApprovalTemplates_ApprovalName_TenantId",
                table: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalTemplates_TemplateName_TenantId",
                table: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalTemplates_TenantId",
                table: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStages_TenantId",
                table: "ApprovalStages",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStageRuns_TenantId",
                table: "ApprovalStageRuns",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStageDeputies_TenantId",
                table: "ApprovalStageDeputies",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalStageApprovers_TenantId",
                table: "ApprovalStageApprovers",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalProcessHistories_TenantId",
                table: "ApprovalProcessHistories",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalProcesses_TenantId",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalApproverRuns_TenantId",
                table: "ApprovalApproverRuns",
                schema: "BusinessKit");

            // TenantId is removed from each BusinessKit table below, and its values go with it.
            // Down keeps no record of which tenant a row belonged to, so after rollback the rows
            // of all tenants sit in the same tables with nothing to tell them apart.
            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ValueTemplate",
                schema: "BusinessKit");

            // These three Users columns are dropped outright, so any active team, avatar link or
            // preferred language stored per user is lost on rollback.
            migrationBuilder.DropColumn(
                name: "ActiveTeamId",
                table: "Users",
                schema: "Identity");

            migrationBuilder.DropColumn(
                name: "AvatarUrl",
                table: "Users",
                schema: "Identity");

            migrationBuilder.DropColumn(
                name: "PreferredLanguage",
                table: "Users",
                schema: "Identity");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Styling",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "StructureNode",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ReportTemplateSections",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ReportTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ReportTemplateElementProperties",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "QueryTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Property",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Notations",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "NotationElementStyles",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "NotationElements",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "NotationConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Nodes",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "NodeFormTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ModelRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "LevelSettings",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Groups",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "DynamicTableTags",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "DynamicTables",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "DynamicTableNode",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "DynamicFields",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "DynamicCells",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ConnectorWaypoint",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Connectors",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Chats",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ChatAis",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ChatAiMessages",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Callout",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalStages",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalStageRuns",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalStageDeputies",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalStageApprovers",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalProcessHistories",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "ApprovalApproverRuns",
                schema: "BusinessKit");

            // DisplayName widens from character varying(100) back to text and stays nullable, so
            // no stored value can be cut or rejected: a 100-character name keeps all 100
            // characters. The old* arguments describe the column as it is now, which EF Core needs
            // to generate the change.
            migrationBuilder.AlterColumn<string>(
                name: "DisplayName",
                table: "Users",
                schema: "Identity",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldNullable: true);

            // ChangedBy goes from json back to uuid, mapped to Guid. Nullability is the same on
            // both sides, so the change adds no NOT NULL constraint and rows with no value stay
            // null.
            migrationBuilder.AlterColumn<Guid>(
                name: "ChangedBy",
                table: "ApprovalProcessHistories",
                schema: "BusinessKit",
                type: "uuid",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "json",
                oldNullable: true);

            // ActionPayload goes from json to text. PostgreSQL's json type keeps the input text as
            // written, so each payload reappears as the same string. Later writes are no longer
            // checked for valid JSON.
            migrationBuilder.AlterColumn<string>(
                name: "ActionPayload",
                table: "ApprovalProcessHistories",
                schema: "BusinessKit",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "json",
                oldNullable: true);

            // The replacement indexes are built last, after every TenantId column is dropped. Each
            // is unique on business columns alone, so building it fails if two rows hold the same
            // values there, and rows that differed only in TenantId now collide. For example, two
            // relationships with the same LeftFieldId and RightFieldId in different tenants stop
            // this index from being created.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationships_LeftFieldId_RightFieldId",
                table: "ModelRelationships",
                schema: "BusinessKit",
                columns: new[] { "LeftFieldId", "RightFieldId" },
                unique: true);

            // Tag names must now be unique across the whole table: two tenants that each had a tag
            // with the same Name block this index.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTags_Name",
                table: "DynamicTableTags",
                schema: "BusinessKit",
                column: "Name",
                unique: true);

            // ApprovalName and TemplateName each get their own unique index, so both columns must
            // be free of duplicates across every row before rollback can finish.
            migrationBuilder.CreateIndex(
                name: "IX_ApprovalTemplates_ApprovalName",
                table: "ApprovalTemplates",
                schema: "BusinessKit",
                column: "ApprovalName",
                unique: true);

            // PostgreSQL runs DDL inside transactions, and EF Core applies a migration in one by
            // default. A duplicate found here therefore undoes the earlier drops as well, rather
            // than leaving a half-rolled-back schema.
            migrationBuilder.CreateIndex(
                name: "IX_ApprovalTemplates_TemplateName",
                table: "ApprovalTemplates",
                schema: "BusinessKit",
                column: "TemplateName",
                unique: true);
        }
    }
}
