/*
 * Entity Framework Core migration for PSDatabaseContext that adds a nullable text column EventMask
 * to BusinessKit.TaskRecordProjectTaskTemplateEvent, and removes it again on rollback.
 */
namespace WelveLia.Migrations.PSDatabase;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using WelveLia.Infrastructure.Persistence.Context;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20231005130650_AddEventMaskToTemplate")]
public partial class AddEventMaskToTemplate : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing rows need no default value and keep null.
        migrationBuilder.AddColumn<string>(
            name: "EventMask",
            table: "TaskRecordProjectTaskTemplateEvent",
            schema: "BusinessKit",
            type: "text",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column on rollback discards any values stored in it.
        migrationBuilder.DropColumn(
            name: "EventMask",
            table: "TaskRecordProjectTaskTemplateEvent",
            schema: "BusinessKit");
    }
}
