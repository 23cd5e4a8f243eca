/*
 * An Entity Framework Core migration for PSDatabaseContext that adds a ProcessProjectId column to
 * BusinessKit.StatusMetrics when applied and removes it when reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231102061816_AddedProcessProjectId_StatusMetrics")]
    public partial class AddedProcessProjectIdStatusMetrics : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The new column is non-nullable bigint, so existing rows need a value, and the
            // default of 0 supplies it.
            migrationBuilder.AddColumn<int>(
                name: "ProcessProjectId",
                schema: "BusinessKit",
                table: "StatusMetrics",
                type: "bigint",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "ProcessProjectId",
                schema: "BusinessKit",
                table: "StatusMetrics");
        }
    }
}
