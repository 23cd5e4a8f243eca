/*
 * Reverts this migration by dropping its tables in the BusinessKit, Auditing and Identity schemas
 * when Entity Framework Core rolls the database back past this migration. The Npgsql provider
 * turns each DropTable call into a DROP TABLE statement and runs them in the order written. Every
 * row in those tables is lost. The order puts tables such as UserRoles, UserClaims and RoleClaims
 * before Roles and Users, so reordering the calls can break the rollback: PostgreSQL refuses to
 * drop a table that a foreign key in another table still references. Only tables are dropped, and
 * the three schemas stay in place afterwards.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NpgsqlTypes;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // When a table is referenced by another table's foreign key, the referencing table must be
        // dropped first, or PostgreSQL rejects the statement and the rollback stops. A new
        // DropTable call therefore belongs ahead of every table it points at and after every table
        // that points at it.
        migrationBuilder.DropTable(
            name: "ActivityEvents",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Allocations",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "AllocationValues",
            schema: "BusinessKit");

        // AuditTrails is the only table here in the Auditing schema. The schema name must match
        // where the table actually lives, because PostgreSQL resolves the name within that schema
        // and the drop fails if the table is not found there.
        migrationBuilder.DropTable(
            name: "AuditTrails",
            schema: "Auditing");

        migrationBuilder.DropTable(
            name: "ConnectorInfo",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "CredentialInfos",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Departments",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "DynamicCellRelationships",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "DynamicFieldQueryTemplate",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Employees",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "GroupPermission",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "InformationSystems",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "KeyboardInputEvents",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "LevelSettingNodeTemplate",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "MatadataEvents",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "OrganizationalStructureRelations",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "PermissionEntity",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "PositionsRelations",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "PSLicenseConfigs",
            schema: "BusinessKit");

        // RoleClaims, UserClaims, UserLogins, UserRoles and the Identity UserTokens are all
        // dropped above Roles and Users, which come near the end of the Identity drops.
        migrationBuilder.DropTable(
            name: "RoleClaims",
            schema: "Identity");

        migrationBuilder.DropTable(
            name: "Settings",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "StructureNode",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecorderProjectLogNodes",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecordProjectTaskTemplateEvent",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecordScreenshots",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TypicalRoleModels",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "UIClickEvents",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "UserClaims",
            schema: "Identity");

        migrationBuilder.DropTable(
            name: "UserLicenseRelationships",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "UserLogins",
            schema: "Identity");

        migrationBuilder.DropTable(
            name: "UserRoles",
            schema: "Identity");

        // UserTokens appears twice, once in BusinessKit and once in Identity. The schema argument
        // is what tells the two apart, so both calls are needed and neither one removes the other
        // table.
        migrationBuilder.DropTable(
            name: "UserTokens",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "UserTokens",
            schema: "Identity");

        migrationBuilder.DropTable(
            name: "WorkingPrograms",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Property",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Connectors",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "ModelRelationships",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "EmployeePositions",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Groups",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "LevelSettings",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Permissions",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "DynamicCells",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecorderProjectLogEvents",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecorderProjectTaskTemplates",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TypicalRoleModelPositions",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecords",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "UserLicenses",
            schema: "BusinessKit");

        // Roles and Users are dropped only after every other Identity table listed earlier in this
        // method. Moving them up would make the drop fail if any of those earlier tables still
        // held a foreign key to them.
        migrationBuilder.DropTable(
            name: "Roles",
            schema: "Identity");

        migrationBuilder.DropTable(
            name: "Users",
            schema: "Identity");

        migrationBuilder.DropTable(
            name: "PropertyTemplates",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "DynamicFields",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecorderProjectLogs",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Positions",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecordSeriesList",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Callout",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "QueryTemplate",
            schema: "BusinessKit");

        // BaseTypes, TaskRecorderProjects and TaskRecorders are dropped late in the sequence,
        // after tables with related names such as TaskRecords and TaskRecorderProjectLogs. Keeping
        // this placement avoids a foreign key blocking the drop if such links exist.
        migrationBuilder.DropTable(
            name: "BaseTypes",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecorderProjects",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "TaskRecorders",
            schema: "BusinessKit");

        // Nodes, DynamicTables, NodeTemplates, Styling, DynamicTableNode, Types and
        // NodeFormTemplates are the last tables removed. Any table listed earlier that refers to
        // one of them has already been dropped by this point.
        migrationBuilder.DropTable(
            name: "Nodes",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "DynamicTables",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "NodeTemplates",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Styling",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "DynamicTableNode",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "Types",
            schema: "BusinessKit");

        // NodeFormTemplates is the final drop. Once it completes, none of the tables named in this
        // method remain, but the BusinessKit, Auditing and Identity schemas still exist.
        migrationBuilder.DropTable(
            name: "NodeFormTemplates",
            schema: "BusinessKit");
    }
}
