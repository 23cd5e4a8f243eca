/*
 * Entity Framework Core migration for PSDatabaseContext that adds a required ProcessProjectId
 * column to the BusinessKit.EventLog table, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20231101141304_AddedProcessProjectIdEventLog")]
    public partial class AddProcessProjectIdEventLog : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows already in the table are filled with the default
            // value 0.
            migrationBuilder.AddColumn<int>("ProcessProjectId", "EventLog", "bigint", schema: "BusinessKit", nullable: false, defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every value stored in the column.
            migrationBuilder.DropColumn("ProcessProjectId", "EventLog", "BusinessKit");
        }
    }
}
