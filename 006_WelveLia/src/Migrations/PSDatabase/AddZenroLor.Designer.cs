using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddZenroLor : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ApprovalProcesses_Maps_MapId",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropForeignKey(
                name: "FK_EntityAccessRequests_MapHierarchies_MapHierarchyAccessReque~",
                schema: "BusinessKit",
                table: "EntityAccessRequests");

            migrationBuilder.DropForeignKey(
                name: "FK_EntityAccessRequests_Maps_MapId",
                schema: "BusinessKit",
                table: "EntityAccessRequests");

            migrationBuilder.DropForeignKey(
                name: "FK_EntityShares_Maps_MapShare_MapId",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_PropertyTemplateGroups_PropertyTemplateGr~",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropTable(
                name: "ActivePointers",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AnalyticEffectivePropertyValues",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AnalyticHierarchies",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Events",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "MapComments",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "MapLinkEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapMigrationProgress",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapProjections",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapReferenceEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapTaskRecorderProjects",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "NodeIdMappings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationConnectorPropertyTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationConnectorStyles",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProductHierarchies",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProductPropertyValues",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProjectionOutbox",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "PropertyCascadeEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PropertyIdMappings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PropertyTemplateGroups",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PropertyTemplateSnapshots",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "PublishedVersions",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "Snapshots",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "UserFavoriteMaps",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationConnectors",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Branches",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "Maps",
                schema: "ProcessModeling");

            migrationBuilder.DropPrimaryKey(
                name: "PK_UserTokens1",
                schema: "BusinessKit",
                table: "UserTokens");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_PropertyTemplateGroupId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_EntityShares_MapShare_MapId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropIndex(
                name: "IX_EntityAccessRequests_MapHierarchyAccessRequest_MapId_Role_R~",
                schema: "BusinessKit",
                table: "EntityAccessRequests");

            migrationBuilder.DropIndex(
                name: "IX_ApprovalProcesses_MapId",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropColumn(
                name: "Order",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "PropertyTemplateGroupId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "MapShare_MapId",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropColumn(
                name: "MapHierarchyAccessRequest_MapId",
                schema: "BusinessKit",
                table: "EntityAccessRequests");

            migrationBuilder.DropColumn(
                name: "ApprovalBranchId",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropColumn(
                name: "BanChangeApproverDeputies",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropColumn(
                name: "BanChangeApprovers",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.DropColumn(
                name: "MapId",
                schema: "BusinessKit",
                table: "ApprovalProcesses");

            migrationBuilder.RenameTable(
                name: "UserLicenses",
                schema: "Licensing",
                newName: "UserLicenses",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "UserLicenseRelationships",
                schema: "Licensing",
                newName: "UserLicenseRelationships",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "UserLicenseActivationHistoryRecords",
                schema: "Licensing",
                newName: "UserLicenseActivationHistoryRecords",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "PSLicenseConfigs",
                schema: "Licensing",
                newName: "PSLicenseConfigs",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "ProcessMiningLicenses",
                schema: "Licensing",
                newName: "ProcessMiningLicenses",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "MonitorLicenses",
                schema: "Licensing",
                newName: "MonitorLicenses",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "MonitorLicenseHistoryRecords",
                schema: "Licensing",
                newName: "MonitorLicenseHistoryRecords",
                newSchema: "BusinessKit");

            migrationBuilder.RenameTable(
                name: "LicenseAllocationRules",
                schema: "Licensing",
                newName: "LicenseAllocationRules",
                newSchema: "BusinessKit");

            migrationBuilder.AlterColumn<int>(
                name: "NodeVersion",
                schema: "BusinessKit",
                table: "ApprovalProcesses",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer");

            migrationBuilder.AlterColumn<Guid>(
                name: "NodeId",
                schema: "BusinessKit",
                table: "ApprovalProcesses",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uuid");

            migrationBuilder.AddPrimaryKey(
                name: "PK_UserTokens",
                schema: "BusinessKit",
                table: "UserTokens",
                column: "Id");

            migrationBuilder.CreateTable(
                name: "NotationConnectorSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationId = table.Column<int>(type: "integer", nullable: false),
                    Color = table.Column<string>(type: "text", nullable: false),
                    FontBold = table.Column<bool>(type: "boolean", nullable: false),
                    FontItalic = table.Column<bool>(type: "boolean", nullable: false),
                    FontSize = table.Column<int>(type: "integer", nullable: false),
                    FontStrikethrough = table.Column<bool>(type: "boolean", nullable: false),
                    FontUnderline = table.Column<bool>(type: "boolean", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationConnectorSettings", x => x.NotationId);
                    table.ForeignKey(
                        name: "FK_NotationConnectorSettings_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_NotationConnectorSettings_TenantId",
                schema: "BusinessKit",
                table: "NotationConnectorSettings",
                column: "TenantId");

            migrationBuilder.AddForeignKey(
                name: "FK_EntityAccessRequests_MapHierarchies_MapId",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                column: "MapId",
                principalSchema: "BusinessKit",
                principalTable: "MapHierarchies",
                principalColumn: "MapId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
