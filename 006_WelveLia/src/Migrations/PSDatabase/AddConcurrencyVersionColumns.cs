/*
 * Entity Framework Core migration for PSDatabaseContext that adds a non-nullable bigint
 * ConcurrencyVersion column to two tables in separate schemas, and drops both again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260901123157_AddConcurrencyVersionColumns")]
    public partial class AddConcurrencyVersionColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 lets a non-nullable column be added to a table that already has
            // rows, and every existing row starts at 0.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "EventStore",
                table: "ProjectionOutbox",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Same definition as the outbox column, so rows in both tables begin from the same
            // value.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "BusinessKit",
                table: "MapProjections",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values written since Up ran, and re-applying the
            // migration resets every row to 0.
            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "EventStore",
                table: "ProjectionOutbox");

            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "BusinessKit",
                table: "MapProjections");
        }
    }
}
