/*
 * Adds an integer PsuFactor column to the BusinessKit.TaskRecorderProjects table when applied and
 * removes it when rolled back, as a migration bound to PSDatabaseContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20241022114256_AddPsuMultiplierForTRProject")]
public partial class AddPsuMultiplierForTRProject : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows get null and need no default value.
        migrationBuilder.AddColumn<int>(
            name: "PsuFactor",
            schema: "BusinessKit",
            table: "TaskRecorderProjects",
            type: "integer",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards its stored values, so applying Up again leaves every row
        // null.
        migrationBuilder.DropColumn(
            name: "PsuFactor",
            schema: "BusinessKit",
            table: "TaskRecorderProjects");
    }
}
