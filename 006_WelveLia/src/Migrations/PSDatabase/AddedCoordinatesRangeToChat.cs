/*
 * An Entity Framework Core migration for the PostgreSQL context that gives the BusinessKit.Chats
 * table four optional coordinates, a start point (StartX, StartY) and an end point (EndX, EndY).
 * Up adds the columns and Down removes them, so applying and then reverting it leaves the table's
 * original shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240119083040_AddedCoordinatesRangeToChat")]
    public partial class AddedCoordinatesRangeToChat : Migration
    {
        /// <summary>
        /// Each column is nullable, so existing Chats rows are kept and get NULL in all four
        /// columns instead of needing a default value.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // "double precision" is PostgreSQL's 8-byte floating-point type, matching the C#
            // double the column maps to.
            migrationBuilder.AddColumn<double>(
                name: "EndX",
                schema: "BusinessKit",
                table: "Chats",
                type: "double precision",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "EndY",
                schema: "BusinessKit",
                table: "Chats",
                type: "double precision",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "StartX",
                schema: "BusinessKit",
                table: "Chats",
                type: "double precision",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "StartY",
                schema: "BusinessKit",
                table: "Chats",
                type: "double precision",
                nullable: true);
        }

        /// <summary>
        /// Reverting drops the same four columns by name, and any coordinates stored in them are
        /// lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "EndX",
                schema: "BusinessKit",
                table: "Chats");

            migrationBuilder.DropColumn(
                name: "EndY",
                schema: "BusinessKit",
                table: "Chats");

            migrationBuilder.DropColumn(
                name: "StartX",
                schema: "BusinessKit",
                table: "Chats");

            migrationBuilder.DropColumn(
                name: "StartY",
                schema: "BusinessKit",
                table: "Chats");
        }
    }
}
