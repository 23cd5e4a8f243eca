/*
 * Drops the ai.BiExports table when Entity Framework Core rolls this migration back.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    public partial class AddBiExport : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table name comes first and the schema second, and dropping the table discards
            // its rows.
            migrationBuilder.DropTable("BiExports", "ai");
        }
    }
}
