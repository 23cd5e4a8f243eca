/*
 * Makes the Probability column of BusinessKit.Connectors nullable and treats stored zeros as
 * missing values. Up relaxes the column and then nulls the zeros; Down reverses both steps in the
 * opposite order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250603104109_AddProbabilityNullable")]
    public partial class AddProbabilityNullable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column must accept NULL before the following UPDATE can write NULL into it.
            migrationBuilder.AlterColumn<double>(
                name: "Probability",
                schema: "BusinessKit",
                table: "Connectors",
                type: "double precision",
                nullable: true,
                oldClrType: typeof(double),
                oldType: "double precision");

            // Every row holding exactly 0 becomes NULL, so a genuine zero probability can no
            // longer be told apart from an unset one.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""Connectors"" 
                  SET ""Probability"" = NULL 
                  WHERE ""Probability"" = 0;");

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // NULLs are replaced with 0 first because restoring NOT NULL would fail while any NULL
            // remains.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""Connectors"" 
                  SET ""Probability"" = 0 
                  WHERE ""Probability"" IS NULL;");

            // The 0.0 default fills the column for inserts that omit Probability.
            migrationBuilder.AlterColumn<double>(
                name: "Probability",
                schema: "BusinessKit",
                table: "Connectors",
                type: "double precision",
                nullable: false,
                defaultValue: 0.0,
                oldClrType: typeof(double),
                oldType: "double precision",
                oldNullable: true);

   
        }
    }
}
