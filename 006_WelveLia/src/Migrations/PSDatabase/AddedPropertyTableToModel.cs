/*
 * Repoints the self-referencing parent link on BusinessKit.Nodes so that a node's (ParentId,
 * ParentVersion) pair must match a parent row's (Id, Version), instead of its (ParentId, Version)
 * pair. Up swaps the old foreign key and its index for new ones on ParentVersion, and Down
 * restores the old pair. Each direction removes the constraint before its index and builds the
 * index before the constraint.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231203182446_AddedPropertyTableToModel")]
    public partial class AddedPropertyTableToModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint goes first, since it relies on the index dropped next.
            migrationBuilder.DropForeignKey(
                name: "FK_Nodes_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes");

            // Example: a child with ParentId 5 and ParentVersion 2 now needs a row with Id 5 and
            // Version 2. Before, the child's own Version took part in the match.
            migrationBuilder.CreateIndex(
                name: "IX_Nodes_ParentId_ParentVersion",
                schema: "BusinessKit",
                table: "Nodes",
                columns: new[] { "ParentId", "ParentVersion" });

            // Added only after its supporting index exists.
            migrationBuilder.AddForeignKey(
                name: "FK_Nodes_Nodes_ParentId_ParentVersion",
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
            // Reverses Up step by step, so the ParentVersion constraint is dropped before its
            // index.
            migrationBuilder.DropForeignKey(
                name: "FK_Nodes_Nodes_ParentId_ParentVersion",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_ParentId_ParentVersion",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.CreateIndex(
                name: "IX_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes",
                columns: new[] { "ParentId", "Version" });

            // After this, a child matches a parent only when the child's own Version equals the
            // parent's Version.
            migrationBuilder.AddForeignKey(
                name: "FK_Nodes_Nodes_ParentId_Version",
                schema: "BusinessKit",
                table: "Nodes",
                columns: new[] { "ParentId", "Version" },
                principalSchema: "BusinessKit",
                principalTable: "Nodes",
                principalColumns: new[] { "Id", "Version" });
        }
    }
}
