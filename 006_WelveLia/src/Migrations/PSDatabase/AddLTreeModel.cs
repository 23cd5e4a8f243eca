/*
 * Converts the BusinessKit node store from rows keyed by Id and Version to rows keyed by Id alone,
 * and adds an ltree-based MapHierarchies table. Up first runs two raw SQL passes. These delete
 * surplus node versions with their descendant nodes and dependent rows, then repair references to
 * missing nodes, so every remaining Id is unique and every repaired reference can satisfy a
 * single-column key. Only after that cleanup does Up drop the composite foreign keys, indexes and
 * primary key and rebuild them on Id. Down restores the composite schema shape but not the deleted
 * rows, and its re-added version column starts empty.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20250422205330_AddLTreeModel")]
public partial class AddLTreeModel : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {

        // First cleanup pass. The recursive CTE seeds with soft-deleted rows (DeletedOn set) whose
        // Id occurs more than once. It then adds rows whose ParentId and ParentVersion match a
        // collected row, so subtrees follow their root: with A/1 deleted and A/2 live, A/1 is
        // seeded, then its children, then theirs. The temp table keeps that set for the later
        // joins. The composite foreign keys still exist here, so Connectors, ConnectorInfo and
        // Callout rows are deleted and Parent and Source links to collected rows cleared before
        // the nodes go. Source links are not recursed, so rows holding them survive unlinked.
        migrationBuilder.Sql(@" 
CREATE TEMP TABLE NodesToDelete AS 
WITH RECURSIVE CTE AS (
    
    SELECT 
        ""Id"", 
        ""Version""
    FROM ""BusinessKit"".""Nodes""
    WHERE ""Id"" IN (
        SELECT ""Id"" 
        FROM ""BusinessKit"".""Nodes"" 
        GROUP BY ""Id"" 
        HAVING COUNT(*) > 1
    )
    AND ""DeletedOn"" IS NOT NULL

    UNION ALL

     
    SELECT n.""Id"", n.""Version""
    FROM ""BusinessKit"".""Nodes"" n
    JOIN CTE ON n.""ParentId"" = CTE.""Id"" AND n.""ParentVersion"" = CTE.""Version""
)
 
SELECT * FROM CTE;
 
DELETE FROM ""BusinessKit"".""Connectors"" ci
USING NodesToDelete ntd
WHERE ci.""NodeId"" = ntd.""Id"" AND ci.""NodeVersion"" = ntd.""Version"";


DELETE FROM ""BusinessKit"".""ConnectorInfo"" ci
USING NodesToDelete ntd
WHERE ci.""NodeId"" = ntd.""Id"" AND ci.""NodeVersion"" = ntd.""Version"";


DELETE FROM ""BusinessKit"".""Callout"" ca
USING NodesToDelete ntd
WHERE ca.""NodeId"" = ntd.""Id"" AND ca.""NodeVersion"" = ntd.""Version"";


UPDATE ""BusinessKit"".""Nodes"" AS child
SET ""ParentId"" = NULL, ""ParentVersion"" = NULL
FROM NodesToDelete ntd
WHERE child.""ParentId"" = ntd.""Id"" AND child.""ParentVersion"" = ntd.""Version"";


UPDATE ""BusinessKit"".""Nodes"" AS child
SET ""SourceId"" = NULL, ""SourceVersion"" = NULL
FROM NodesToDelete ntd
WHERE child.""SourceId"" = ntd.""Id"" AND child.""SourceVersion"" = ntd.""Version"";


DELETE FROM ""BusinessKit"".""Nodes"" n
USING NodesToDelete ntd
WHERE n.""Id"" = ntd.""Id"" AND n.""Version"" = ntd.""Version"";

-- У""
DELETE FROM ""BusinessKit"".""ConnectorInfo""
WHERE ""NodeId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"");


UPDATE ""BusinessKit"".""TaskRecordSeriesList""
SET ""RecordedProcessId"" = (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"" LIMIT 1)
WHERE ""RecordedProcessId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"");


DROP TABLE IF EXISTS NodesToDelete;
");

        // Second pass; the first dropped NodesToDelete because CREATE TEMP TABLE fails on an
        // existing name. ROW_NUMBER orders each Id's rows by Version descending and seeds every
        // row with rn above 1. Versions 3, 2 and 1 of one Id get rn 1, 2 and 3, so versions 2 and
        // 1 are collected with their subtrees. Afterwards each Id has at most one row, as the
        // primary key on Id alone requires. The final statements delete callouts without
        // NodeVersion and nodes with a SourceId but no SourceVersion. They then repeat the orphan
        // repair, since those deletes can remove referenced Ids.
        migrationBuilder.Sql(@"
CREATE TEMP TABLE NodesToDelete AS 
WITH RECURSIVE CTE AS (
    
    SELECT ""Id"", ""Version""
             FROM (
                 SELECT 
                     ""Id"", 
                     ""Version"",
                     ROW_NUMBER() OVER (PARTITION BY ""Id"" ORDER BY ""Version"" DESC) AS rn
                 FROM ""BusinessKit"".""Nodes""
             ) sub
             WHERE rn > 1 
    UNION ALL

    
    SELECT n.""Id"", n.""Version""
    FROM ""BusinessKit"".""Nodes"" n
    JOIN CTE ON n.""ParentId"" = CTE.""Id"" AND n.""ParentVersion"" = CTE.""Version""
)

SELECT * FROM CTE;


DELETE FROM ""BusinessKit"".""Callout"" ca
USING NodesToDelete ntd
WHERE ca.""NodeId"" = ntd.""Id"" AND ca.""NodeVersion"" = ntd.""Version"";


DELETE FROM ""BusinessKit"".""ConnectorInfo"" ci
USING NodesToDelete ntd
WHERE ci.""NodeId"" = ntd.""Id"" AND ci.""NodeVersion"" = ntd.""Version"";


DELETE FROM ""BusinessKit"".""Connectors"" ci
USING NodesToDelete ntd
WHERE ci.""NodeId"" = ntd.""Id"" AND ci.""NodeVersion"" = ntd.""Version"";


UPDATE ""BusinessKit"".""Nodes"" AS child
SET ""ParentId"" = NULL, ""ParentVersion"" = NULL
FROM NodesToDelete ntd
WHERE child.""ParentId"" = ntd.""Id"" AND child.""ParentVersion"" = ntd.""Version"";


UPDATE ""BusinessKit"".""Nodes"" AS child
SET ""SourceId"" = NULL, ""SourceVersion"" = NULL
FROM NodesToDelete ntd
WHERE child.""SourceId"" = ntd.""Id"" AND child.""SourceVersion"" = ntd.""Version"";


DELETE FROM ""BusinessKit"".""Nodes"" n
USING NodesToDelete ntd
WHERE n.""Id"" = ntd.""Id"" AND n.""Version"" = ntd.""Version"";

-- ""
DELETE FROM ""BusinessKit"".""ConnectorInfo""
WHERE ""NodeId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"");


UPDATE ""BusinessKit"".""TaskRecordSeriesList""
SET ""RecordedProcessId"" = (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"" LIMIT 1)
WHERE ""RecordedProcessId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"");

-- Удаляем выноски-потеряшки
DELETE FROM ""BusinessKit"".""Callout""
WHERE ""NodeVersion"" is NULL;

-- Удаляем процесс-ссылки-потеряшки
DELETE FROM ""BusinessKit"".""Nodes""
WHERE ""SourceVersion"" is null and ""SourceId"" is not null;

DELETE FROM ""BusinessKit"".""ConnectorInfo""
WHERE ""NodeId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"");

UPDATE ""BusinessKit"".""TaskRecordSeriesList""
SET ""RecordedProcessId"" = (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"" LIMIT 1)
WHERE ""RecordedProcessId"" NOT IN (SELECT ""Id"" FROM ""BusinessKit"".""Nodes"");
  
DROP TABLE IF EXISTS NodesToDelete;
");

        // Runs after the SQL so that the new keys find each Id unique and no ConnectorInfo or
        // TaskRecordSeriesList row pointing at a missing Id. The orphan repair rewrites dangling
        // RecordedProcessId values to the Id of whichever row the LIMIT 1 subquery returns first.
        // NULL values are left alone, since NULL NOT IN (...) is not true. The composite foreign
        // keys go first because they depend on PK_Nodes over Id and Version, which cannot be
        // dropped while referenced.
        migrationBuilder.DropForeignKey(
            name: "FK_ApprovalProcesses_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ApprovalProcesses");

        migrationBuilder.DropForeignKey(
            name: "FK_Callout_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Callout");

        migrationBuilder.DropForeignKey(
            name: "FK_ConnectorInfo_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ConnectorInfo");

        migrationBuilder.DropForeignKey(
            name: "FK_Connectors_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Connectors");

        // The self-referencing Parent and Source keys also point at the composite primary key, so
        // they must be dropped before it as well.
        migrationBuilder.DropForeignKey(
            name: "FK_Nodes_Nodes_ParentId_ParentVersion",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropForeignKey(
            name: "FK_Nodes_Nodes_SourceId_SourceVersion",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropForeignKey(
            name: "FK_Property_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Property");

        // This key pairs RecordedProcessId with RecordedProcessVersion, the column removed further
        // down; it is replaced at the end by a key on RecordedProcessId alone.
        migrationBuilder.DropForeignKey(
            name: "FK_TaskRecordSeriesList_Nodes_RecordedProcessId_RecordedProces~",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList");

        // Composite indexes that backed the old keys are dropped here and recreated on the Id
        // column alone once the new primary key exists.
        migrationBuilder.DropIndex(
            name: "IX_TaskRecordSeriesList_RecordedProcessId_RecordedProcessVersi~",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList");

        migrationBuilder.DropIndex(
            name: "IX_Property_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Property");

        // With every referencing key gone, the composite primary key can be dropped; its
        // replacement on Id follows below.
        migrationBuilder.DropPrimaryKey(
            name: "PK_Nodes",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropIndex(
            name: "IX_Nodes_ParentId_ParentVersion",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropIndex(
            name: "IX_Nodes_SourceId_SourceVersion",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropIndex(
            name: "IX_Connectors_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Connectors");

        migrationBuilder.DropIndex(
            name: "IX_ConnectorInfo_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ConnectorInfo");

        migrationBuilder.DropIndex(
            name: "IX_Callout_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Callout");

        migrationBuilder.DropIndex(
            name: "IX_ApprovalProcesses_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ApprovalProcesses");

        // Only this version column is removed. NodeVersion, ParentVersion, SourceVersion and
        // Version stay on their tables but are no longer part of any key.
        migrationBuilder.DropColumn(
            name: "RecordedProcessVersion",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList");

        // This annotation makes Npgsql create the ltree extension, which the Path column of
        // MapHierarchies needs for its type.
        migrationBuilder.AlterDatabase()
            .Annotation("Npgsql:PostgresExtension:ltree", ",,");

        // Succeeds only because the SQL passes left at most one row per Id; any remaining
        // duplicate Id would make this step fail.
        migrationBuilder.AddPrimaryKey(
            name: "PK_Nodes",
            schema: "BusinessKit",
            table: "Nodes",
            column: "Id");

        // Stores one ltree Path per map node together with its TenantId.
        migrationBuilder.CreateTable(
            name: "MapHierarchies",
            schema: "BusinessKit",
            columns: table => new
            {
                Path = table.Column<string>(type: "ltree", nullable: false),
                MapId = table.Column<Guid>(type: "uuid", nullable: false),
                TenantId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // Keying on MapId, which is also the foreign key to Nodes.Id, allows at most one
                // hierarchy row per node. The cascade removes that row when the node is deleted.
                table.PrimaryKey("PK_MapHierarchies", x => x.MapId);
                table.ForeignKey(
                    name: "FK_MapHierarchies_Nodes_MapId",
                    column: x => x.MapId,
                    principalSchema: "BusinessKit",
                    principalTable: "Nodes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Replacement indexes on the single Id columns that the new foreign keys below use.
        migrationBuilder.CreateIndex(
            name: "IX_TaskRecordSeriesList_RecordedProcessId",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList",
            column: "RecordedProcessId");

        migrationBuilder.CreateIndex(
            name: "IX_Property_NodeId",
            schema: "BusinessKit",
            table: "Property",
            column: "NodeId");

        // These indexes on ParentId and SourceId back the self-referencing keys added at the end.
        migrationBuilder.CreateIndex(
            name: "IX_Nodes_ParentId",
            schema: "BusinessKit",
            table: "Nodes",
            column: "ParentId");

        migrationBuilder.CreateIndex(
            name: "IX_Nodes_SourceId",
            schema: "BusinessKit",
            table: "Nodes",
            column: "SourceId");

        migrationBuilder.CreateIndex(
            name: "IX_Connectors_NodeId",
            schema: "BusinessKit",
            table: "Connectors",
            column: "NodeId");

        migrationBuilder.CreateIndex(
            name: "IX_ConnectorInfo_NodeId",
            schema: "BusinessKit",
            table: "ConnectorInfo",
            column: "NodeId");

        migrationBuilder.CreateIndex(
            name: "IX_Callout_NodeId",
            schema: "BusinessKit",
            table: "Callout",
            column: "NodeId");

        // Unique on NodeId alone, so at most one approval process may exist per node. Existing
        // rows that differ only in NodeVersion would make this creation fail.
        migrationBuilder.CreateIndex(
            name: "IX_ApprovalProcesses_NodeId",
            schema: "BusinessKit",
            table: "ApprovalProcesses",
            column: "NodeId",
            unique: true);

        // GiST is the index method ltree provides for ancestor and descendant operators such as @>
        // and <@, so queries over path subtrees can use this index.
        migrationBuilder.CreateIndex(
            name: "IX_MapHierarchies_Path",
            schema: "BusinessKit",
            table: "MapHierarchies",
            column: "Path")
            .Annotation("Npgsql:IndexMethod", "gist");

        // Plain index so hierarchy rows can be filtered by tenant without a full scan.
        migrationBuilder.CreateIndex(
            name: "IX_MapHierarchies_TenantId",
            schema: "BusinessKit",
            table: "MapHierarchies",
            column: "TenantId");

        // Dependent tables get single-column keys with cascade delete, so deleting a node also
        // removes its approval process, callouts, connector rows and properties.
        migrationBuilder.AddForeignKey(
            name: "FK_ApprovalProcesses_Nodes_NodeId",
            schema: "BusinessKit",
            table: "ApprovalProcesses",
            column: "NodeId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_Callout_Nodes_NodeId",
            schema: "BusinessKit",
            table: "Callout",
            column: "NodeId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_ConnectorInfo_Nodes_NodeId",
            schema: "BusinessKit",
            table: "ConnectorInfo",
            column: "NodeId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_Connectors_Nodes_NodeId",
            schema: "BusinessKit",
            table: "Connectors",
            column: "NodeId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        // Parent and Source links set no onDelete, so EF uses NoAction: a node still referenced as
        // a parent or source cannot be deleted until those links are cleared.
        migrationBuilder.AddForeignKey(
            name: "FK_Nodes_Nodes_ParentId",
            schema: "BusinessKit",
            table: "Nodes",
            column: "ParentId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_Nodes_Nodes_SourceId",
            schema: "BusinessKit",
            table: "Nodes",
            column: "SourceId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_Property_Nodes_NodeId",
            schema: "BusinessKit",
            table: "Property",
            column: "NodeId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        // Also NoAction. The orphan repair earlier rewrote RecordedProcessId values missing from
        // Nodes, which this key would otherwise reject.
        migrationBuilder.AddForeignKey(
            name: "FK_TaskRecordSeriesList_Nodes_RecordedProcessId",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList",
            column: "RecordedProcessId",
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumn: "Id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down reverses the schema only; rows removed by the SQL in Up are not restored. The
        // single-column keys are dropped first because they reference the Id-only primary key.
        migrationBuilder.DropForeignKey(
            name: "FK_ApprovalProcesses_Nodes_NodeId",
            schema: "BusinessKit",
            table: "ApprovalProcesses");

        migrationBuilder.DropForeignKey(
            name: "FK_Callout_Nodes_NodeId",
            schema: "BusinessKit",
            table: "Callout");

        migrationBuilder.DropForeignKey(
            name: "FK_ConnectorInfo_Nodes_NodeId",
            schema: "BusinessKit",
            table: "ConnectorInfo");

        migrationBuilder.DropForeignKey(
            name: "FK_Connectors_Nodes_NodeId",
            schema: "BusinessKit",
            table: "Connectors");

        migrationBuilder.DropForeignKey(
            name: "FK_Nodes_Nodes_ParentId",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropForeignKey(
            name: "FK_Nodes_Nodes_SourceId",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropForeignKey(
            name: "FK_Property_Nodes_NodeId",
            schema: "BusinessKit",
            table: "Property");

        migrationBuilder.DropForeignKey(
            name: "FK_TaskRecordSeriesList_Nodes_RecordedProcessId",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList");

        // MapHierarchies is dropped before PK_Nodes because its foreign key references that key;
        // all stored paths are lost.
        migrationBuilder.DropTable(
            name: "MapHierarchies",
            schema: "BusinessKit");

        migrationBuilder.DropIndex(
            name: "IX_TaskRecordSeriesList_RecordedProcessId",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList");

        migrationBuilder.DropIndex(
            name: "IX_Property_NodeId",
            schema: "BusinessKit",
            table: "Property");

        // Dropped only after every key that references it is gone.
        migrationBuilder.DropPrimaryKey(
            name: "PK_Nodes",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropIndex(
            name: "IX_Nodes_ParentId",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropIndex(
            name: "IX_Nodes_SourceId",
            schema: "BusinessKit",
            table: "Nodes");

        migrationBuilder.DropIndex(
            name: "IX_Connectors_NodeId",
            schema: "BusinessKit",
            table: "Connectors");

        migrationBuilder.DropIndex(
            name: "IX_ConnectorInfo_NodeId",
            schema: "BusinessKit",
            table: "ConnectorInfo");

        migrationBuilder.DropIndex(
            name: "IX_Callout_NodeId",
            schema: "BusinessKit",
            table: "Callout");

        migrationBuilder.DropIndex(
            name: "IX_ApprovalProcesses_NodeId",
            schema: "BusinessKit",
            table: "ApprovalProcesses");

        // Removes the ltree extension annotation that Up added; it follows the drop of
        // MapHierarchies, the only table here with an ltree column.
        migrationBuilder.AlterDatabase()
            .OldAnnotation("Npgsql:PostgresExtension:ltree", ",,");

        // Re-added as nullable, so existing rows get NULL versions. Under PostgreSQL's default
        // MATCH SIMPLE, the composite key added at the end skips rows with any NULL column, so
        // those rows still pass.
        migrationBuilder.AddColumn<int>(
            name: "RecordedProcessVersion",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList",
            type: "integer",
            nullable: true);

        // The composite primary key must exist before the composite foreign keys below, which need
        // a unique key on Id and Version to reference.
        migrationBuilder.AddPrimaryKey(
            name: "PK_Nodes",
            schema: "BusinessKit",
            table: "Nodes",
            columns: new[] { "Id", "Version" });

        // Composite indexes are recreated under the same names Up dropped.
        migrationBuilder.CreateIndex(
            name: "IX_TaskRecordSeriesList_RecordedProcessId_RecordedProcessVersi~",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList",
            columns: new[] { "RecordedProcessId", "RecordedProcessVersion" });

        migrationBuilder.CreateIndex(
            name: "IX_Property_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Property",
            columns: new[] { "NodeId", "NodeVersion" });

        migrationBuilder.CreateIndex(
            name: "IX_Nodes_ParentId_ParentVersion",
            schema: "BusinessKit",
            table: "Nodes",
            columns: new[] { "ParentId", "ParentVersion" });

        migrationBuilder.CreateIndex(
            name: "IX_Nodes_SourceId_SourceVersion",
            schema: "BusinessKit",
            table: "Nodes",
            columns: new[] { "SourceId", "SourceVersion" });

        migrationBuilder.CreateIndex(
            name: "IX_Connectors_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Connectors",
            columns: new[] { "NodeId", "NodeVersion" });

        migrationBuilder.CreateIndex(
            name: "IX_ConnectorInfo_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ConnectorInfo",
            columns: new[] { "NodeId", "NodeVersion" });

        migrationBuilder.CreateIndex(
            name: "IX_Callout_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Callout",
            columns: new[] { "NodeId", "NodeVersion" });

        // Unique on NodeId and NodeVersion, which is looser than Up's index because several rows
        // may share a NodeId.
        migrationBuilder.CreateIndex(
            name: "IX_ApprovalProcesses_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ApprovalProcesses",
            columns: new[] { "NodeId", "NodeVersion" },
            unique: true);

        // Composite keys return with cascade delete for the dependent tables, matching the ones Up
        // dropped.
        migrationBuilder.AddForeignKey(
            name: "FK_ApprovalProcesses_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ApprovalProcesses",
            columns: ["NodeId", "NodeVersion"],
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: ["Id", "Version"],
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_Callout_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Callout",
            columns: ["NodeId", "NodeVersion"],
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: ["Id", "Version"],
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_ConnectorInfo_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "ConnectorInfo",
            columns: ["NodeId", "NodeVersion"],
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: ["Id", "Version"],
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_Connectors_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Connectors",
            columns: ["NodeId", "NodeVersion"],
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: ["Id", "Version"],
            onDelete: ReferentialAction.Cascade);

        // Self-references return without onDelete, so they use NoAction again.
        migrationBuilder.AddForeignKey(
            name: "FK_Nodes_Nodes_ParentId_ParentVersion",
            schema: "BusinessKit",
            table: "Nodes",
            columns: new[] { "ParentId", "ParentVersion" },
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: new[] { "Id", "Version" });

        migrationBuilder.AddForeignKey(
            name: "FK_Nodes_Nodes_SourceId_SourceVersion",
            schema: "BusinessKit",
            table: "Nodes",
            columns: new[] { "SourceId", "SourceVersion" },
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: new[] { "Id", "Version" });

        migrationBuilder.AddForeignKey(
            name: "FK_Property_Nodes_NodeId_NodeVersion",
            schema: "BusinessKit",
            table: "Property",
            columns: ["NodeId", "NodeVersion"],
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: ["Id", "Version"],
            onDelete: ReferentialAction.Cascade);

        // Links through the re-added version column, which stays NULL for existing rows, so those
        // rows are not checked against Nodes until a version is written.
        migrationBuilder.AddForeignKey(
            name: "FK_TaskRecordSeriesList_Nodes_RecordedProcessId_RecordedProces~",
            schema: "BusinessKit",
            table: "TaskRecordSeriesList",
            columns: new[] { "RecordedProcessId", "RecordedProcessVersion" },
            principalSchema: "BusinessKit",
            principalTable: "Nodes",
            principalColumns: new[] { "Id", "Version" });
    }
}
