/*
 * Adds a non-nullable double-precision Probability column to the BusinessKit.Connectors table
 * through an Entity Framework Core migration bound to PSDatabaseContext, and Down removes that
 * column again so the schema can be rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;


namespace WelveLia.Migrations.PSDatabase
{
    /// <summary>
    /// AddProbabilityConnectorProperty
    /// </summary>
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250520092113_AddProbabilityConnectorProperty")]
    public partial class AddProbabilityConnectorProperty : Migration
    {
        /// <summary>
        /// Up
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows already in the table need a value; each one
            // receives 0.0.
            migrationBuilder.AddColumn<double>(
                name: "Probability",
                schema: "BusinessKit",
                table: "Connectors",
                type: "double precision",
                nullable: false,
                defaultValue: 0.0);
        }

        /// <summary>
        /// Down
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up, and any probability values stored since then are lost.
            migrationBuilder.DropColumn(
                name: "Probability",
                schema: "BusinessKit",
                table: "Connectors");
        }
    }
}
