/*
 * Schema migration for PSDatabaseContext that adds an AllowedValues list column to
 * BusinessKit.DataSetFields, stored as a text[] array, and drops it again on rollback.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250625081019_AddAllowedValuesToDataSetField")]
    public partial class AddAllowedValuesToDataSetField : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get null and no default value is needed.
            migrationBuilder.AddColumn<List<string>>(
                name: "AllowedValues",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "text[]",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any values stored in the column are lost.
            migrationBuilder.DropColumn(
                name: "AllowedValues",
                schema: "BusinessKit",
                table: "DataSetFields");
        }
    }
}
