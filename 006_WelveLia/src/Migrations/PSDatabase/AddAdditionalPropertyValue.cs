/*
 * Entity Framework Core migration that adds a nullable text column AdditionalValue to the
 * BusinessKit.Property table and removes it again on rollback.
 */
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251028130345_AddAdditionalPropertyValue")]
    public partial class AddAdditionalPropertyValue : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing rows stay valid and read null in the new
            // column.
            migrationBuilder.AddColumn<string>(
                name: "AdditionalValue",
                schema: "BusinessKit",
                table: "Property",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any values stored in it; running Up again brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "AdditionalValue",
                schema: "BusinessKit",
                table: "Property");
        }
    }
}
