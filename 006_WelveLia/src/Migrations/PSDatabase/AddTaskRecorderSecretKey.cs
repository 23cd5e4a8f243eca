/*
 * Adds a nullable SecretCode text column of at most 64 characters to the TaskRecorders table in
 * the BusinessKit schema, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20250417114604_AddTaskRecorderSecretKey")]
    public partial class AddTaskRecorderSecretKey : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table stay valid without needing a default value.
            migrationBuilder.AddColumn<string>(
                name: "SecretCode",
                table: "TaskRecorders",
                type: "character varying(64)",
                maxLength: 64,
                schema: "BusinessKit",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it.
            migrationBuilder.DropColumn(
                name: "SecretCode",
                table: "TaskRecorders",
                schema: "BusinessKit");
        }
    }
}
