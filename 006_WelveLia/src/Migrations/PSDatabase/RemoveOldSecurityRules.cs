/*
 * Entity Framework Core migration for PSDatabaseContext that, when applied, drops two tables from
 * the BusinessKit schema.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250901074932_RemoveOldSecurityRules")]
    public partial class RemoveOldSecurityRules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a table deletes all of its rows, so the data in both tables is gone once
            // this migration runs.
            migrationBuilder.DropTable(
                name: "AccessRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "SecurityRules",
                schema: "BusinessKit");
        }
    }
}
