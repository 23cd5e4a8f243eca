/*
 * Adds an optional SourceProjectId column to the BusinessKit.TaskRecorderProjects table for
 * PSDatabaseContext, and removes it again when the migration is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250204063950_AddSourceProjectIdColumnInTaskRecorderProject")]
    public partial class AddSourceProjectIdColumnInTaskRecorderProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The uuid column is nullable, so rows already in the table get null and need no
            // default value.
            migrationBuilder.AddColumn<Guid>(
                name: "SourceProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values, so a later re-apply starts every row
            // at null.
            migrationBuilder.DropColumn(
                name: "SourceProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");
        }
    }
}
