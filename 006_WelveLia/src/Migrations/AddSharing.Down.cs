/*
 * Rolling back the AddSharing migration removes the EntityShares table from the BusinessKit
 * schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations
{
    /// <inheritdoc />
    public partial class AddSharing : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it, so rollback loses that data.
            migrationBuilder.DropTable(
                name: "EntityShares",
                schema: "BusinessKit");
        }
    }
}
