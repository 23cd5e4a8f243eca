/*
 * Converts the stored status values of E2E process projects in the BusinessKit schema from Russian
 * labels to short English codes, using raw SQL run when the migration is applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240202105821_ProcessMiningTypeDataChange")]
    /// <inheritdoc />
    public partial class ProcessMiningTypeDataChange : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Matching is exact, so rows that already hold 'draft' or any other value stay
            // unchanged.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""E2EProcessProjects"" SET ""Status"" = 'draft'WHERE ""Status"" = 'Черновик'");
            // Does the same for the second label, mapping it to 'finished'.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""E2EProcessProjects""SET ""Status"" = 'finished'WHERE ""Status"" = 'Анализ завершен'");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
