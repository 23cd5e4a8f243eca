/*
 * Adds three non-nullable columns to the GrayRecorderRule table in Up and removes the same three
 * in Down, so applying and then reverting leaves the table shape unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddParamsToGrayRecorderRule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column gets a default of zero because rows already in the table need a value
            // for a NOT NULL column, so those rows read 0 until updated.
            migrationBuilder.AddColumn<decimal>(
                name: "DeleteMin",
                table: "GrayRecorderRule",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // MergeMin is stored as integer, unlike the two numeric columns around it.
            migrationBuilder.AddColumn<int>(
                name: "MergeMin",
                table: "GrayRecorderRule",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<decimal>(
                name: "MergeMax",
                table: "GrayRecorderRule",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and reapplying Up brings the columns back
            // holding zeros.
            migrationBuilder.DropColumn(
                name: "DeleteMin",
                table: "GrayRecorderRule");

            migrationBuilder.DropColumn(
                name: "MergeMin",
                table: "GrayRecorderRule");

            migrationBuilder.DropColumn(
                name: "MergeMax",
                table: "GrayRecorderRule");
        }
    }
}
