/*
 * Entity Framework Core migration that adds a nullable text column MachineName to the
 * BusinessKit.MatadataEvents table, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250904124939_AddMetadataMachineName")]
    public partial class AddMetadataMachineName : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get null and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "MachineName",
                schema: "BusinessKit",
                table: "MatadataEvents",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it.
            migrationBuilder.DropColumn(
                name: "MachineName",
                schema: "BusinessKit",
                table: "MatadataEvents");
        }
    }
}
