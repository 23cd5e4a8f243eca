/*
 * Entity Framework Core migration for PSDatabaseContext that adds a required ProcessProjectId
 * column to BusinessKit.StatusToProcessSteps when applied and removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231102095511_AddedProcessProjectIdStatusToProcessSteps")]
    public partial class AddedProcessProjectIdStatusToProcessSteps : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, every existing row is filled with the default
            // value 0 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "ProcessProjectId",
                schema: "BusinessKit",
                table: "StatusToProcessSteps",
                type: "bigint",
                nullable: false,
                defaultValue: 0);
        }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, and reapplying Up refills existing
            // rows only with 0.
            migrationBuilder.DropColumn(
                name: "ProcessProjectId",
                schema: "BusinessKit",
                table: "StatusToProcessSteps");
        }
    }
}
