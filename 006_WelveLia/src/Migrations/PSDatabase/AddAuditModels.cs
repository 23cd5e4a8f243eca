/*
 * Reverses an Entity Framework Core migration by dropping two auditing tables, moving
 * EventAuditRecords back to another schema and deleting one Settings row.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddAuditModels : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ApiAuditRecords",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "AuditRecords",
                schema: "Auditing");

            // Only the schema changes here, so existing event audit rows are kept instead of being
            // dropped.
            migrationBuilder.RenameTable(
                name: "EventAuditRecords",
                schema: "Auditing",
                newName: "EventAuditRecords",
                newSchema: "BusinessKit");

            // Removes only the Settings row whose Id is 3.
            migrationBuilder.DeleteData(table: "Settings",
                keyColumn: "Id",
                keyValue: 3);
        }
    }
}
