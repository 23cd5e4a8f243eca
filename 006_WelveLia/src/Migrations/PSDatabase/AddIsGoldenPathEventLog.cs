/*
 * Entity Framework Core migration for PSDatabaseContext that adds a required boolean IsGoldenPath
 * column to BusinessKit.CaseMetrics in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231127144910_AddIsGoldenPathEventLog")]
    public partial class AddIsGoldenPathEventLog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so defaultValue false gives existing rows a value; without
            // it, PostgreSQL would reject the column on a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "IsGoldenPath",
                schema: "BusinessKit",
                table: "CaseMetrics",
                type: "boolean",
                nullable: false,
                defaultValue: false
                );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards stored flags, so reapplying Up sets every row back to
            // false.
            migrationBuilder.DropColumn(
                name: "IsGoldenPath",
                schema: "BusinessKit",
                table: "CaseMetrics"
                );
        }
    }
}
