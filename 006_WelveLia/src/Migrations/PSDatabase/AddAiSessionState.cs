/*
 * EF Core migration that adds a nullable jsonb column StateJson to the BusinessKit.AiSessions
 * table in PostgreSQL on Up, and removes it on Down.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20261009090706_AddAiSessionState")]
    public partial class AddAiSessionState : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, existing rows simply get null and
            // the migration needs no backfill.
            migrationBuilder.AddColumn<string>(
                name: "StateJson",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "jsonb",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every stored StateJson value, and reapplying Up does not
            // restore it.
            migrationBuilder.DropColumn(
                name: "StateJson",
                schema: "BusinessKit",
                table: "AiSessions");
        }
    }
}
