/*
 * Adds a nullable PostgreSQL text-array column, OptionalParams, to
 * BusinessKit.TaskRecorderProjectActions, and drops it again when the migration is reverted.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250522091527_AddOptionalParamsToAction")]
    public partial class AddOptionalParamsToAction : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, existing rows get null, and the
            // List<string> property is stored as a native text[] array.
            migrationBuilder.AddColumn<List<string>>(
                name: "OptionalParams",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions",
                type: "text[]",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes its stored values, so running Up again restores only
            // empty (null) columns.
            migrationBuilder.DropColumn(
                name: "OptionalParams",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions");
        }
    }
}
