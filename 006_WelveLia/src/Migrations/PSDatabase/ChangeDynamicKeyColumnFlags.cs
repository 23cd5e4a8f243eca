/*
 * EF Core migration for PSDatabaseContext that runs raw SQL to mark every key dynamic field as
 * unique and required, and on rollback clears both flags on those same rows.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240516101250_ChangeDynamicKeyColumnFlags")]
    public partial class ChangeDynamicKeyColumnFlags : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows with IsKey true are touched; non-key fields keep whatever flags they had.
            migrationBuilder.Sql
                (
                    "    UPDATE \"BusinessKit\".\"DynamicFields\"\r\n    SET \"IsUnique\" = TRUE, \"IsRequired\" = TRUE\r\n    WHERE \"IsKey\" = true"
                );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both flags become false for every key row, including rows that already had them set
            // before Up ran, so rollback does not restore their earlier values.
            migrationBuilder.Sql
                (
                    "    UPDATE \"BusinessKit\".\"DynamicFields\"\r\n    SET \"IsUnique\" = false, \"IsRequired\" = false\r\n    WHERE \"IsKey\" = true"
                );
        }
    }
}
