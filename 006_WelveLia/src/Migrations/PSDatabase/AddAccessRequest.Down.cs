/*
 * Rolls back this migration by dropping the EntityAccessRequests table from the BusinessKit
 * schema.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddAccessRequest : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored access request, so rollback loses that data.
            migrationBuilder.DropTable(
                name: "EntityAccessRequests",
                schema: "BusinessKit");
        }
    }
}
