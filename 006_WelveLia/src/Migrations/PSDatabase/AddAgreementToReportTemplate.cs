/*
 * EF Core migration that adds a required boolean NeedAgreement column to
 * BusinessKit.ReportTemplates on upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240116110341_AddAgreementToReportTemplate")]
    public partial class AddAgreementToReportTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows need a value, so each one gets
            // true through the default.
            migrationBuilder.AddColumn<bool>(
                name: "NeedAgreement",
                schema: "BusinessKit",
                table: "ReportTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored flag, and running Up again sets all rows
            // back to true.
            migrationBuilder.DropColumn(
                name: "NeedAgreement",
                schema: "BusinessKit",
                table: "ReportTemplates");
        }
    }
}
