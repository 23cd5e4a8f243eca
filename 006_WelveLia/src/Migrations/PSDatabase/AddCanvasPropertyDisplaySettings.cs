/*
 * Reverses the canvas property display settings migration by dropping its two tables from the
 * BusinessKit schema.
 */
using System;
using Guid = System.Guid;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable MA0048 // File name must match type name
namespace WelveLia.Migrations.PSDatabase
#pragma warning restore MA0048 // File name must match type name
{
    using Context = WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext;

    public partial class AddCanvasPropertyDisplaySettings : Migration
    {
        /// <summary>
        /// Entity Framework Core runs this when the migration is rolled back, and dropping the
        /// tables also discards every row stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Table and schema names are plain strings. They must match the names the tables were
            // created under, or the drop fails.
            migrationBuilder.DropTable(
                name: "CanvasPropertyDisplayItems",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "CanvasPropertyDisplaySettings",
                schema: "BusinessKit");
        }
    }
}
