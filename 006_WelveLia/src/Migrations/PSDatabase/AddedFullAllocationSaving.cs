/*
 * Adds a required boolean IsFull column to the BusinessKit.AllocationDailyDatas table when
 * applied, and removes it when rolled back.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20230811092147_AddedFullAllocationSaving")]
public partial class AddedFullAllocationSaving : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is non-nullable, so the false default is what gives rows that already exist a
        // value.
        migrationBuilder.AddColumn<bool>(
            name: "IsFull",
            schema: "BusinessKit",
            table: "AllocationDailyDatas",
            type: "boolean",
            nullable: false,
            defaultValue: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every stored IsFull value, and it cannot be recovered by
        // reapplying Up.
        migrationBuilder.DropColumn(
            name: "IsFull",
            schema: "BusinessKit",
            table: "AllocationDailyDatas");
    }
}
