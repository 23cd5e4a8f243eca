/*
 * Adds a non-nullable boolean EnabledNotifications column to BusinessKit.ProcessSearchSettings,
 * and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20251106121554_AddFlagNotificationsToRecorderSettings")]
public partial class AddFlagNotificationsToRecorderSettings : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Existing rows get true from the default, which lets the NOT NULL column be added to a
        // populated table.
        migrationBuilder.AddColumn<bool>(
            name: "EnabledNotifications",
            table: "ProcessSearchSettings",
            type: "boolean",
            nullable: false,
            defaultValue: true,
            schema: "BusinessKit");
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
        // Stored values are lost; re-applying Up resets every row to true.
        migrationBuilder.DropColumn(
            name: "EnabledNotifications",
            table: "ProcessSearchSettings",
            schema: "BusinessKit");
    }
}
