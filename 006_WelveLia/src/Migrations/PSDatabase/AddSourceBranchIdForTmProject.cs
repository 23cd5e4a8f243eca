/*
 * Adds a nullable uuid column, SourceProjectBranchId, to the TaskRecorderProjects table in the
 * BusinessKit schema when applied, and removes it when rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260415091131_AddSourceBranchIdForTmProject")]
    public partial class AddSourceBranchIdForTmProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, rows that already exist get NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "SourceProjectBranchId",
                table: "TaskRecorderProjects",
                type: "uuid",
                schema: "BusinessKit",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any branch ids stored in it, so applying Up again
            // brings the column back empty.
            migrationBuilder.DropColumn(
                name: "SourceProjectBranchId",
                table: "TaskRecorderProjects",
                schema: "BusinessKit");
        }
    }
}
