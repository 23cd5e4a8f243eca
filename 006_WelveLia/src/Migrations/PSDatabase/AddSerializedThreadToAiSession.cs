/*
 * Entity Framework Core migration for PSDatabaseContext that adds a nullable text column,
 * SerializedThread, to the AiSessions table in the BusinessKit schema, and removes it again on
 * rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251027124805_AddSerializedThreadToAiSession")]
    public partial class AddSerializedThreadToAiSession : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no default value and hold NULL until
            // something writes one.
            migrationBuilder.AddColumn<string>(
                name: "SerializedThread",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes any values already stored in this column.
            migrationBuilder.DropColumn(
                name: "SerializedThread",
                schema: "BusinessKit",
                table: "AiSessions");
        }
    }
}
