/*
 * An Entity Framework Core migration for PSDatabaseContext that adds a non-nullable boolean
 * IsOptional column to BusinessKit.TaskRecorderProjectLogEvents in Up and removes it again in
 * Down.
 */
using System.CodeDom.Compiler;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250821134905_AddIsOptionalToProjectLogEvent")]
    public partial class AddIsOptionalToProjectLogEvent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value, and defaultValue false
            // gives every one of them that value when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsOptional",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, so any IsOptional values stored since Up ran are
            // lost.
            migrationBuilder.DropColumn(
                name: "IsOptional",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents");
        }
    }
}
