/*
 * Adds a required integer SourceRecordId column to BusinessKit.TaskRecorderProjectLogs for
 * PSDatabaseContext, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240807084444_AddProjectLogSourceRecordId")]
public partial class AddProjectLogSourceRecordId : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows receive 0, since a non-nullable column added to a populated table needs a
        // default.
        migrationBuilder.AddColumn<int>(
            name: "SourceRecordId",
            schema: "BusinessKit",
            table: "TaskRecorderProjectLogs",
            type: "integer",
            nullable: false,
            defaultValue: 0);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping discards stored values, so reapplying Up resets every row to 0.
        migrationBuilder.DropColumn(
            name: "SourceRecordId",
            schema: "BusinessKit",
            table: "TaskRecorderProjectLogs");
    }
}
