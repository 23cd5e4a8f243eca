/*
 * Adds a nullable PostgreSQL text-array column, AllowedValues, to BusinessKit.DynamicFields, and
 * Down drops it so the two steps undo each other.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231123075259_AddedAllowedValuesToDynamicField")]
    public partial class AddedAllowedValuesToDynamicField : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows get null and need no default value; the List<string>
            // property is stored as text[].
            migrationBuilder.AddColumn<List<string>>(
               name: "AllowedValues",
               schema: "BusinessKit",
               table: "DynamicFields",
               type: "text[]",
               nullable: true);

        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored allowed values, and running Up again does
            // not restore them.
            migrationBuilder.DropColumn(
                name: "AllowedValues",
                schema: "BusinessKit",
                table: "DynamicFields");
        }
    }
}
