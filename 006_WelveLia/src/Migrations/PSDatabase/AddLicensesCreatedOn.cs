/*
 * Adds a CreatedOn timestamp column to three license tables in the BusinessKit schema, copies each
 * row's StartDate into it, and then makes it required. Down drops the same three columns.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250404074048_AddLicensesCreatedOn")]
    public partial class AddLicensesCreatedOn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column is added as nullable so that existing rows can take it without a value.
            // A NOT NULL column added without a default would be rejected on a table that already
            // has rows.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedOn",
                schema: "BusinessKit",
                table: "UserLicenses",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedOn",
                schema: "BusinessKit",
                table: "ProcessMiningLicenses",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedOn",
                schema: "BusinessKit",
                table: "MonitorLicenses",
                type: "timestamp with time zone",
                nullable: true);

            // Every existing row gets CreatedOn equal to its StartDate. This must run before the
            // NOT NULL changes below.
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"UserLicenses\" SET \"CreatedOn\" = \"StartDate\"");
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"ProcessMiningLicenses\" SET \"CreatedOn\" = \"StartDate\"");
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"MonitorLicenses\" SET \"CreatedOn\" = \"StartDate\"");

            // This statement fails, and the migration with it, if any row still has a null
            // CreatedOn. That happens when that row's StartDate was null.
            migrationBuilder.Sql("ALTER TABLE \"BusinessKit\".\"UserLicenses\" ALTER COLUMN \"CreatedOn\" SET NOT NULL");
            migrationBuilder.Sql("ALTER TABLE \"BusinessKit\".\"ProcessMiningLicenses\" ALTER COLUMN \"CreatedOn\" SET NOT NULL");
            migrationBuilder.Sql("ALTER TABLE \"BusinessKit\".\"MonitorLicenses\" ALTER COLUMN \"CreatedOn\" SET NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards the copied values. StartDate itself is left untouched,
            // so running Up again fills the columns the same way.
            migrationBuilder.DropColumn(
                name: "CreatedOn",
                schema: "BusinessKit",
                table: "UserLicenses");

            migrationBuilder.DropColumn(
                name: "CreatedOn",
                schema: "BusinessKit",
                table: "ProcessMiningLicenses");

            migrationBuilder.DropColumn(
                name: "CreatedOn",
                schema: "BusinessKit",
                table: "MonitorLicenses");
        }
    }
}
