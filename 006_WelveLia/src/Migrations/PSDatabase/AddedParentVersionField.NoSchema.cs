/*
 * Creates a join table that links pairs of rows in the versioned Nodes table, where each side is
 * identified by a node id plus a version number. No schema is given for the new table, so it goes
 * to the database's default schema, while both foreign keys point into the BusinessKit schema.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddedParentVersionField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "NodeNode",
                columns: table => new
                {
                    GroupsId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupsVersion = table.Column<int>(type: "integer", nullable: false),
                    SourcesId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourcesVersion = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The key covers all four columns, so a given group and source pair at exact
                    // versions can be stored only once, while other versions of the same node ids
                    // form separate rows.
                    table.PrimaryKey("PK_NodeNode", x => new { x.GroupsId, x.GroupsVersion, x.SourcesId, x.SourcesVersion });
                    // Deleting a Nodes row cascades to every link in which it is the group side.
                    table.ForeignKey(
                        name: "FK_NodeNode_Nodes_GroupsId_GroupsVersion",
                        columns: x => new { x.GroupsId, x.GroupsVersion },
                        principalSchema: "BusinessKit",
                        principalTable: "Nodes",
                        principalColumns: new[] { "Id", "Version" },
                        onDelete: ReferentialAction.Cascade);
                    // The source side cascades the same way, so a link whose group and source are
                    // the same node version is removed by either key.
                    table.ForeignKey(
                        name: "FK_NodeNode_Nodes_SourcesId_SourcesVersion",
                        columns: x => new { x.SourcesId, x.SourcesVersion },
                        principalSchema: "BusinessKit",
                        principalTable: "Nodes",
                        principalColumns: new[] { "Id", "Version" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
