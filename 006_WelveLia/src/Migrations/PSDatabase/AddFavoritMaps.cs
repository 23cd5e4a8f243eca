/*
 * Entity Framework Core migration that adds a table recording which map hierarchies each user has
 * marked as favorite, in the BusinessKit schema. Up creates the table, its key and a lookup index;
 * Down drops the table, which removes the index with it.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Horizontalen Array bevorzugen
#pragma warning disable SA1601 // Partielle Elemente müssen dokumentiert werden

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251118082412_AddFavoritMaps")]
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
                    UserId = table.Column<string>(type: "text", nullable: false),
                    MapHierarchyId = table.Column<Guid>(type: "uuid", nullable: false),
                },
                constraints: table =>
                {
                    // The composite key allows each user and map pair only once, so a map cannot
                    // be favorited twice by the same user.
                    table.PrimaryKey("PK_UserFavoriteMaps", x => new { x.UserId, x.MapHierarchyId });
                });

            // The key already starts with UserId and serves lookups by user, so only
            // MapHierarchyId needs its own index.
            migrationBuilder.CreateIndex(
                name: "IX_UserFavoriteMaps_MapHierarchyId",
                schema: "BusinessKit",
                table: "UserFavoriteMaps",
                column: "MapHierarchyId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UserFavoriteMaps",
                schema: "BusinessKit");
        }
    }
}
