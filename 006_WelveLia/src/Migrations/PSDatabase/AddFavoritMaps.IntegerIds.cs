/*
 * Creates the BusinessKit.UserFavoriteMaps table, where each row pairs an integer user id with an
 * integer map hierarchy id to record one user's favorite map.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddFavoritMaps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "UserFavoriteMaps",
                schema: "BusinessKit",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "integer", nullable: false),
                    MapHierarchyId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a user hold many favorites and a map be favored by
                    // many users, but rejects a repeated user and map pair.
                    table.PrimaryKey("PK_UserFavoriteMaps", x => new { x.UserId, x.MapHierarchyId });
                    // Favorite rows are deleted along with the MapHierarchies row whose MapId they
                    // reference.
                    table.ForeignKey(
                        name: "FK_UserFavoriteMaps_MapHierarchies_MapHierarchyId",
                        column: x => x.MapHierarchyId,
                        principalSchema: "BusinessKit",
                        principalTable: "MapHierarchies",
                        principalColumn: "MapId",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
