/*
 * Entity Framework Core migration for PSDatabaseContext that adds a nullable text column Path to
 * the EventLogTimelines table in the BusinessKit schema, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240418062159_AddPathToTimelines")]
    public partial class AddPathToTimelines : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table get null and need no default value.
            migrationBuilder.AddColumn<string>("Path", "EventLogTimelines", "text", schema: "BusinessKit", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up; any stored Path values are lost.
            migrationBuilder.DropColumn("Path", "EventLogTimelines", "BusinessKit");
        }
    }
}
