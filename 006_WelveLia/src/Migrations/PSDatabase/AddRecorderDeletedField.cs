/*
 * Adds a non-nullable boolean IsDeleted column to the BusinessKit schema's TaskRecorders table
 * when applied, and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231108073559_AddRecorderDeletedField")]
    public partial class AddRecorderDeletedField : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row, which a non-nullable column needs when
            // it is added to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "TaskRecorders",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored deletion flags.
            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "TaskRecorders",
                schema: "BusinessKit");
        }
    }
}
