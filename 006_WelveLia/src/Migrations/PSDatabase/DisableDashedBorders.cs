/*
 * An Entity Framework Core migration for PSDatabaseContext that turns off dashed borders on every
 * stored notation element style. Its Down step is empty, so rolling back leaves those rows
 * unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250731120304_DisableDashedBorders")]
    public partial class DisableDashedBorders : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The WHERE clause restricts the update to rows that are still true, so rows that are
            // already false are not rewritten.
            migrationBuilder.Sql(
                """
                UPDATE "BusinessKit"."NotationElementStyles"
                SET "BorderDashed" = false
                WHERE "BorderDashed" = true;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
