/*
 * An EF Core migration for the PostgreSQL context that adds a nullable text column NetworkIps to
 * BusinessKit.MatadataEvents in Up, and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;



namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240117120959_AddMetadataIps")]
    public partial class AddMetadataIps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Making the column nullable lets existing rows take null, so no default value or
            // backfill is needed.
            migrationBuilder.AddColumn<string>(
                name: "NetworkIps",
                table: "MatadataEvents",
                type: "text",
                schema: "BusinessKit",
                nullable: true);
            
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes any values already stored in it.
            migrationBuilder.DropColumn(
                name: "NetworkIps",
                table: "MatadataEvents",
                schema: "BusinessKit");
        }
    }
}
