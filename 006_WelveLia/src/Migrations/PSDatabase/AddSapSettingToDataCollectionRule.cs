/*
 * Adds a non-nullable boolean SapEnable column to the DataCollectionRules table in the BusinessKit
 * schema of the PSDatabaseContext database, and Down removes it again so the two steps mirror each
 * other.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace WelveLia.Migrations.PSDatabase {
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240927071607_AddSapSettingToDataCollectionRule")]

    /// <summary>
    /// AddSapSettingToDataCollectionRule
    /// </summary>
    public partial class AddSapSettingToDataCollectionRule : Migration {
        /// <summary>
        /// Up
        /// </summary>
        /// <param name="migrationBuilder"></param>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows already in the table need a value, so each
            // existing rule is given true when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "SapEnable",
                table: "DataCollectionRules",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: true);
        }

        /// <summary>
        /// Down
        /// </summary>
        /// <param name="migrationBuilder"></param>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored SapEnable value, and running Up again sets
            // all rows back to true.
            migrationBuilder.DropColumn(
                name: "SapEnable",
                table: "DataCollectionRules",
                schema: "BusinessKit");
        }
    }
}
