/*
 * Entity Framework Core migration for PSDatabaseContext that adds a required ProcessProjectId
 * column to BusinessKit.CaseMetrics and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20231102063156_AddedProcessProjectIdCaseMetrics")]
public partial class _20231102063156_AddedProcessProjectIdCaseMetrics : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is non-nullable, so existing rows get 0; the bigint store type sets the
        // PostgreSQL column type.
        migrationBuilder.AddColumn<int>(name: "ProcessProjectId",
            schema: "BusinessKit",
            table: "CaseMetrics",
            type: "bigint",
            nullable: false,
            defaultValue: 0);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every value stored in the column.
        migrationBuilder.DropColumn(
            name: "ProcessProjectId",
            schema: "BusinessKit",
            table: "CaseMetrics");
    }
}
