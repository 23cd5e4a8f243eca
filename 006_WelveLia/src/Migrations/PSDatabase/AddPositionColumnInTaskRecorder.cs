/*
 * EF Core migration that adds a nullable text column Position to BusinessKit.TaskRecorders in Up
 * and drops it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20250525145423_AddPositionColumnInTaskRecorder")]
public partial class AddPositionColumnInTaskRecorder : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Being nullable, existing rows get null, so no default value is needed.
        migrationBuilder.AddColumn<string>(
            name: "Position",
            table: "TaskRecorders",
            type: "text",
            schema: "BusinessKit",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
        // Rollback permanently discards any stored Position values.
        migrationBuilder.DropColumn(
            name: "Position",
            table: "TaskRecorders",
            schema: "BusinessKit");
    }
}
