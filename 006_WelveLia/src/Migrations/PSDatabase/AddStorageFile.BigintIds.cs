/*
 * Up creates a join table that links storage files to properties in a many-to-many relation, with
 * both id columns stored as bigint. Each row holds one pair of ids, and deleting either side
 * removes its rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddStorageFile : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No schema is named for the join table itself, unlike the two referenced tables in
            // BusinessKit.
            migrationBuilder.CreateTable(
                name: "PropertyStorageFile",
                columns: table => new
                {
                    StorageFilesId = table.Column<long>(type: "bigint", nullable: false),
                    UsedPropertiesId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each file-property pair appear only once, and it
                    // leads with StorageFilesId.
                    table.PrimaryKey("PK_PropertyStorageFile", x => new { x.StorageFilesId, x.UsedPropertiesId });
                    // Deleting a Property row cascades to its link rows here.
                    table.ForeignKey(
                        name: "FK_PropertyStorageFile_Property_UsedPropertiesId",
                        column: x => x.UsedPropertiesId,
                        principalSchema: "BusinessKit",
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a StorageFiles row likewise cascades, so a link never outlives
                    // either end.
                    table.ForeignKey(
                        name: "FK_PropertyStorageFile_StorageFiles_StorageFilesId",
                        column: x => x.StorageFilesId,
                        principalSchema: "BusinessKit",
                        principalTable: "StorageFiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
       }
    }
}
