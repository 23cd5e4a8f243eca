/*
 * Undoes the schema change in the BusinessKit schema by removing the StorageFiles link to folders
 * and dropping the RegulationTemplates and StorageFolders tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddRegulationTemplatesAndStorageFolders : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must go first, because StorageFolders cannot be dropped while
            // StorageFiles still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_StorageFiles_StorageFolders_FolderId",
                schema: "BusinessKit",
                table: "StorageFiles");

            migrationBuilder.DropTable(
                name: "RegulationTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "StorageFolders",
                schema: "BusinessKit");

            // The index covers FolderId, so it is removed before that column.
            migrationBuilder.DropIndex(
                name: "IX_StorageFiles_FolderId",
                schema: "BusinessKit",
                table: "StorageFiles");

            // Any folder assignments stored on files are lost here.
            migrationBuilder.DropColumn(
                name: "FolderId",
                schema: "BusinessKit",
                table: "StorageFiles");
        }
    }
}
