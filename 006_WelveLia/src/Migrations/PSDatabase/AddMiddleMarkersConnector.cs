/*
 * Adds a nullable text column MarkerMiddle to the BusinessKit.Connectors table for
 * PSDatabaseContext, and removes it on rollback. Down undoes exactly what Up does.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20241102102746_AddMiddleMarkersConnector")]
    public partial class AddMiddleMarkersConnector : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Connectors rows need no default value when the column is
            // added.
            migrationBuilder.AddColumn<string>(
                name: "MarkerMiddle",
                schema: "BusinessKit",
                table: "Connectors",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any MarkerMiddle values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "MarkerMiddle",
                schema: "BusinessKit",
                table: "Connectors");
        }
    }
}
