/*
 * Changes the column layout of audit tables in the Audit schema through an Entity Framework Core
 * migration. Up removes two TaskName columns and a ChangedBy column, then adds a nullable text
 * RolesJson column to ApplicationAudit; Down undoes each step in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class MoveAuditTablesToAuditDbContext : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards the values stored in it, and Down re-creates the column
            // but cannot bring those values back.
            migrationBuilder.DropColumn(
                name: "TaskName",
                schema: "Audit",
                table: "TaskAssist");

            migrationBuilder.DropColumn(
                name: "ChangedBy",
                schema: "Audit",
                table: "PolicyChangeRequestAssist");

            migrationBuilder.DropColumn(
                name: "TaskName",
                schema: "Audit",
                table: "PastTaskAssist");

            // The column is nullable, so existing ApplicationAudit rows stay valid without a
            // default and read as null until they are written.
            migrationBuilder.AddColumn<string>(
                name: "RolesJson",
                schema: "Audit",
                table: "ApplicationAudit",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This is removed first because Up added it last.
            migrationBuilder.DropColumn(
                name: "RolesJson",
                schema: "Audit",
                table: "ApplicationAudit");

            // The column comes back as nullable text, so after an Up and Down round trip every row
            // holds null here instead of the dropped names.
            migrationBuilder.AddColumn<string>(
                name: "TaskName",
                schema: "Audit",
                table: "TaskAssist",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ChangedBy",
                schema: "Audit",
                table: "PolicyChangeRequestAssist",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TaskName",
                schema: "Audit",
                table: "PastTaskAssist",
                type: "text",
                nullable: true);
        }
    }
}
