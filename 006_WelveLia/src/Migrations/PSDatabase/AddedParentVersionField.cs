/*
 * Up replaces the Nodes table's ReplacingNodeId column with a versioned parent reference (ParentId
 * plus a new ParentVersion) and adds a NodeNode table that links node versions to other node
 * versions. Down undoes these steps in reverse order. Nodes are keyed by the pair (Id, Version),
 * so every reference to a node here carries both parts. Up and Down must stay mirror images for a
 * rollback to restore the earlier schema.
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
    [Migration("20230601073423_AddedParentVersionField")]
    public partial class AddedParentVersionField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Any stored ReplacingNodeId values are lost here, because Down re-adds the column
            // without them.
            migrationBuilder.DropColumn(
                name: "ReplacingNodeId",
                schema: "BusinessKit",
                table: "Nodes");

            // The default of 1 is written into every existing row when the column is added, and it
            // is also used for new rows that give no value.
            migrationBuilder.AddColumn<int>(
                name: "ParentVersion",
                schema: "BusinessKit",
                table: "Nodes",
                type: "integer",
                nullable: true,
                defaultValue: 1);

            migrationBuilder.CreateTable(
                name: "NodeNode",
                schema: "BusinessKit",
                columns: table => new
                {
                    GroupsId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupsVersion = table.Column<int>(type: "integer", nullable: false),
                    SourcesId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourcesVersion = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // With all four columns in the key, a given group version and source version
                    // can be linked only once. Two versions of the same node Id count as separate
                    // endpoints.
                    table.PrimaryKey("PK_NodeNode", x => new { x.GroupsId, x.GroupsVersion, x.SourcesId, x.SourcesVersion });
                    // Cascade deletes every link row that points at a Nodes row when that row is
                    // deleted, on the group side.
                    table.ForeignKey(
                        name: "FK_NodeNode_Nodes_GroupsId_GroupsVersion",
                        columns: x => new { x.GroupsId, x.GroupsVersion },
                        principalSchema: "BusinessKit",
                        principalTable: "Nodes",
                        principalColumns: new[] { "Id", "Version" },
                        onDelete: ReferentialAction.Cascade);
                    // The same cascade applies on the source side, so a removed node version
                    // leaves no link rows behind.
                    table.ForeignKey(
                        name: "FK_NodeNode_Nodes_SourcesId_SourcesVersion",
                        columns: x => new { x.SourcesId, x.SourcesVersion },
                        principalSchema: "BusinessKit",
                        principalTable: "Nodes",
                        principalColumns: new[] { "Id", "Version" },
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes",
                columns: new[] { "ParentId", "Version" });

            // The primary key already begins with the group columns, which serves lookups from
            // that side. This index covers lookups by source.
            migrationBuilder.CreateIndex(
                name: "IX_NodeNode_SourcesId_SourcesVersion",
                schema: "BusinessKit",
                table: "NodeNode",
                columns: new[] { "SourcesId", "SourcesVersion" });

            // This key can only be added after ParentVersion exists. Without an onDelete value it
            // uses NoAction, so a node version cannot be deleted while another row still names it
            // as parent.
            migrationBuilder.AddForeignKey(
                name: "FK_Nodes_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes",
                columns: new[] { "ParentId", "ParentVersion" },
                principalSchema: "BusinessKit",
                principalTable: "Nodes",
                principalColumns: new[] { "Id", "Version" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped first because it depends on ParentVersion, which is removed
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_Nodes_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropTable(
                name: "NodeNode",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropColumn(
                name: "ParentVersion",
                schema: "BusinessKit",
                table: "Nodes");

            // The column comes back empty and nullable.
            migrationBuilder.AddColumn<Guid>(
                name: "ReplacingNodeId",
                schema: "BusinessKit",
                table: "Nodes",
                type: "uuid",
                nullable: true);
        }
    }
}
