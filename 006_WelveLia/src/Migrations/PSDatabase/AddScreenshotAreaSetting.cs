/*
 * Adds a non-nullable boolean ScreenshotAreaFrame column to the BusinessKit.DataCollectionRules
 * table, and Down removes it again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20250812091932_AddScreenshotAreaSetting")]
public partial class AddScreenshotAreaSetting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Arguments are positional: the column is not nullable and defaults to true, so existing
        // rows get true when the column is added.
        migrationBuilder.AddColumn<bool>("ScreenshotAreaFrame", "DataCollectionRules", "boolean", null, null, false, "BusinessKit", false, true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any values stored in it.
        migrationBuilder.DropColumn("ScreenshotAreaFrame", "DataCollectionRules", "BusinessKit");
    }
}
