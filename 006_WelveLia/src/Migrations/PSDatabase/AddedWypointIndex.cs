/*
 * An Entity Framework Core migration for the PSDatabaseContext that adds a required integer
 * "Index" column to the BusinessKit.ConnectorWaypoint table in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231018113321_AddedWypointIndex")]
    public partial class AddedWypointIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows are filled with 0, so they all
            // share the same index until updated.
            migrationBuilder.AddColumn<int>(
            		name: "Index",
            		table: "ConnectorWaypoint",
            		type: "integer",
            		nullable: false,
            		defaultValue: 0,
                       schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        { 
                       // Dropping the column discards any stored index values, and running Up
                       // again restores only zeros.
                       migrationBuilder.DropColumn(
                       name: "Index",
                       table: "ConnectorWaypoint",
                       schema: "BusinessKit");
        }
    }
}
