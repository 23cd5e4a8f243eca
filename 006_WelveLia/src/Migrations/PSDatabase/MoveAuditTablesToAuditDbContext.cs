/*
 * Moves the AuditArchives table out of the BusinessKit schema into the Auditing schema as an
 * Entity Framework Core migration for PSDatabaseContext, and moves it back on rollback.
 */
namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260714115353_MoveAuditTablesToAuditDbContext")]
    public partial class MoveAuditTablesToAuditDbContext : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Only the schema changes and the table name stays, so the existing table and its rows
            // are moved rather than dropped and recreated.
            migrationBuilder.RenameTable(
                name: "AuditArchives",
                schema: "BusinessKit",
                newSchema: "Auditing");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Mirrors Up exactly, so any change to the names or schemas there must be matched
            // here.
            migrationBuilder.RenameTable(
                name: "AuditArchives",
                schema: "Auditing",
                newSchema: "BusinessKit");
        }
    }
}
