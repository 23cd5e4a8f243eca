/*
 * Adds a nullable text column RecorderTimeZone to the BusinessKit.TaskRecorders table when
 * applied, and drops it again when rolled back.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20250710130923_AddTimeZoneToTaskRecorder")]
public partial class AddTimeZoneToTaskRecorder : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable with a null default, so existing rows keep null and no backfill
        // is needed.
        migrationBuilder.AddColumn<string>(
            name: "RecorderTimeZone",
            table: "TaskRecorders",
            type: "text",
            schema: "BusinessKit",
            nullable: true,
            defaultValue: null);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any time zone values stored since Up ran.
        migrationBuilder.DropColumn(
            name: "RecorderTimeZone",
            table: "TaskRecorders",
            schema: "BusinessKit");
    }
}
