/*
 * Adds two required integer columns in the BusinessKit schema for the PSDatabaseContext model: a
 * processes-found count on GrayRecorderLogs and a source log id on GrayRecorderLogActions, with
 * Down dropping both again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250610130413_AddSourceLogIdToGrayAction")]
    public partial class AddSourceLogIdToGrayAction : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of 0 fills every existing log row
            // when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "ProcessesFoundCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // This migration adds no foreign key or index for this column, so rows that already
            // exist get 0 instead of pointing to a log.
            migrationBuilder.AddColumn<int>(
                name: "SourceGrayLogId",
                schema: "BusinessKit",
                table: "GrayRecorderLogActions",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes both columns along with any values stored in them.
            migrationBuilder.DropColumn(
                name: "ProcessesFoundCount",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            migrationBuilder.DropColumn(
                name: "SourceGrayLogId",
                schema: "BusinessKit",
                table: "GrayRecorderLogActions");
        }
    }
}
