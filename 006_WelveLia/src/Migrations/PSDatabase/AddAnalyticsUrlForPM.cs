/*
 * Adds a nullable text column AnalyticsUrl to the BusinessKit.E2EProcessProjects table when
 * applied, and removes it again when rolled back, so Up and Down must name the same schema, table
 * and column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231024085346_AddAnalyticsUrlForPM")]
    /// <inheritdoc />
    public partial class AddAnalyticsUrlForPM : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to a table with existing rows without a
            // default; those rows get null.
            migrationBuilder.AddColumn<string>(
                name: "AnalyticsUrl",
                schema: "BusinessKit",
                table: "E2EProcessProjects",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored URLs, and re-running Up brings it back
            // empty.
            migrationBuilder.DropColumn(
                name: "AnalyticsUrl",
                schema: "BusinessKit",
                table: "E2EProcessProjects");
        }
    }
}
