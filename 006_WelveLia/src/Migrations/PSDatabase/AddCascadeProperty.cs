/*
 * Adds a non-nullable boolean IsCascade column to the BusinessKit.QueryTemplate table of
 * PSDatabaseContext; EF Core runs Up when applying the migration and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20241127073614_AddCascadeProperty")]
public partial class AddCascadeProperty : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The false default fills rows that already exist, which a non-nullable column requires.
        migrationBuilder.AddColumn<bool>(
            name: "IsCascade",
            schema: "BusinessKit",
            table: "QueryTemplate",
            type: "boolean",
            nullable: false,
            defaultValue: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored IsCascade value.
        migrationBuilder.DropColumn(
            name: "IsCascade",
            schema: "BusinessKit",
            table: "QueryTemplate");
    }
}
