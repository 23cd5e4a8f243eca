/*
 * An Entity Framework Core migration for the PSDatabaseContext that adds an optional DeviceId text
 * column to BusinessKit.TaskRecorders in Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable
namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20250905142352_AddRecorderDeviceId")]
public partial class AddRecorderDeviceId : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is nullable and has no default, existing rows receive null. The 128
        // in the store type matches maxLength.
        migrationBuilder.AddColumn<string>(
            name: "DeviceId",
            table: "TaskRecorders",
            type: "character varying(128)",
            maxLength: 128,
            schema: "BusinessKit",
            nullable: true
            );
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any DeviceId values already stored, so rolling back loses
        // that data.
        migrationBuilder.DropColumn(
            name: "DeviceId",
            table: "TaskRecorders",
            schema: "BusinessKit");
    }
}
