/*
 * Creates the ZenroLors table, whose rows hold a name, region, optional description, a set of
 * required integer minimum values, and who last changed them and when. It then links rows in
 * Mcdm_Tasks and Mcdm_Results to it through a new optional IdZenroLor column on each. Up adds the
 * two columns first, then the table, then the indexes, and adds the two foreign keys last, once
 * both ends exist. Down undoes this in reverse, so the keys go before the table and the columns go
 * last.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20260319081811_AddZenroLor")]
    public partial class AddZenroLor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing task rows stay valid without a value; a NOT NULL column with
            // no default would fail on a non-empty table.
            migrationBuilder.AddColumn<long>(
                name: "IdZenroLor",
                table: "Mcdm_Tasks",
                type: "bigint",
                nullable: true);

            // Same reasoning as the task column: current result rows get NULL, meaning no
            // ZenroLors row is linked.
            migrationBuilder.AddColumn<long>(
                name: "IdZenroLor",
                table: "Mcdm_Results",
                type: "bigint",
                nullable: true);

            // IdZenroLor has no identity or default, so every insert must supply the key
            // itself. Npgsql writes UpdatedAt as timestamp with time zone and accepts only a
            // DateTimeOffset with offset zero.
            migrationBuilder.CreateTable(
                name: "ZenroLors",
                columns: table => new
                {
                    IdZenroLor = table.Column<long>(type: "bigint", nullable: false),
                    Name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Region = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    MinNumberOfSites = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfCrffs = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfCrffCctUsage = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfCrffCycleTime = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfCrffLots = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfCrffEvaluationCoverage = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfScffs = table.Column<int>(type: "integer", nullable: false),
                    MinNumberOfSiteOccurrences = table.Column<int>(type: "integer", nullable: false),
                    MinMedianSiteOccurrenceCctUsage = table.Column<int>(type: "integer", nullable: false),
                    MinMedianSiteOccurrenceCycleTime = table.Column<int>(type: "integer", nullable: false),
                    MinMedianSiteOccurrenceLots = table.Column<int>(type: "integer", nullable: false),
                    MinMedianOccurrenceEvaluationCoverage = table.Column<int>(type: "integer", nullable: false),
                    MinMedianOccurrenceS2SDispersionRatio = table.Column<int>(type: "integer", nullable: false),
                    UpdatedByIdPerson = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the caller-supplied IdZenroLor, so it must be unique and non-null
                    // on each insert.
                    table.PrimaryKey("PK_ZenroLors", x => x.IdZenroLor);
                    // Restrict blocks deleting a GlobalPeople row while any ZenroLors row still
                    // names it in UpdatedByIdPerson.
                    table.ForeignKey(
                        name: "FK_ZenroLors_GlobalPeople_UpdatedByIdPerson",
                        column: x => x.UpdatedByIdPerson,
                        principalTable: "GlobalPeople",
                        principalColumn: "IdPerson",
                        onDelete: ReferentialAction.Restrict);
                });

            // PostgreSQL does not index referencing columns on its own; this index serves lookups
            // by IdZenroLor and the SET NULL scan when a ZenroLors row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Mcdm_Tasks_IdZenroLor",
                table: "Mcdm_Tasks",
                column: "IdZenroLor");

            // Serves the same purpose for results as the task index above.
            migrationBuilder.CreateIndex(
                name: "IX_Mcdm_Results_IdZenroLor",
                table: "Mcdm_Results",
                column: "IdZenroLor");

            // Lets the Restrict check find referencing rows quickly when a person is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ZenroLors_UpdatedByIdPerson",
                table: "ZenroLors",
                column: "UpdatedByIdPerson");

            // SetNull means deleting a ZenroLors row clears IdZenroLor in its results rather than
            // deleting them, which is why the column is nullable.
            migrationBuilder.AddForeignKey(
                name: "FK_Mcdm_Results_ZenroLors_IdZenroLor",
                table: "Mcdm_Results",
                column: "IdZenroLor",
                principalTable: "ZenroLors",
                principalColumn: "IdZenroLor",
                onDelete: ReferentialAction.SetNull);

            // The tasks key behaves the same way: tasks outlive a deleted ZenroLors row with
            // IdZenroLor set to NULL.
            migrationBuilder.AddForeignKey(
                name: "FK_Mcdm_Tasks_ZenroLors_IdZenroLor",
                table: "Mcdm_Tasks",
                column: "IdZenroLor",
                principalTable: "ZenroLors",
                principalColumn: "IdZenroLor",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both keys that point into ZenroLors are dropped first, because PostgreSQL
            // refuses to drop a table that others still reference.
            migrationBuilder.DropForeignKey(
                name: "FK_Mcdm_Results_ZenroLors_IdZenroLor",
                table: "Mcdm_Results");

            // The second key must also be gone before the table drop below.
            migrationBuilder.DropForeignKey(
                name: "FK_Mcdm_Tasks_ZenroLors_IdZenroLor",
                table: "Mcdm_Tasks");

            // Dropping the table also removes its own primary key, its index and its key to
            // GlobalPeople, so Down has no separate steps for them.
            migrationBuilder.DropTable(
                name: "ZenroLors");

            // Indexes are removed before the columns they cover.
            migrationBuilder.DropIndex(
                name: "IX_Mcdm_Tasks_IdZenroLor",
                table: "Mcdm_Tasks");

            migrationBuilder.DropIndex(
                name: "IX_Mcdm_Results_IdZenroLor",
                table: "Mcdm_Results");

            // Any IdZenroLor values stored in tasks are lost here, so running Down and then Up
            // again does not restore them.
            migrationBuilder.DropColumn(
                name: "IdZenroLor",
                table: "Mcdm_Tasks");

            // Values stored in results are lost the same way.
            migrationBuilder.DropColumn(
                name: "IdZenroLor",
                table: "Mcdm_Results");
        }
    }
}
