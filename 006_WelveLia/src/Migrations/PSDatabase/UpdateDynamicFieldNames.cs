/*
 * An Entity Framework Core migration for PSDatabaseContext that rewrites five specific "Name"
 * values in "BusinessKit"."DynamicFields". Up converts them to lowercase, and Down restores the
 * mixed-case spelling. Each direction runs one raw SQL UPDATE that maps old values to new ones
 * with a CASE expression.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20241119111636_UpdateDynamicFieldNames")]
    public partial class UpdateDynamicFieldNames : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The WHERE list matches the CASE branches exactly, so a row reaching the CASE never
            // falls through to its implicit NULL result. For example, 'departmentId' becomes
            // 'departmentid', and other names are untouched.
            migrationBuilder.Sql(
                """
                    UPDATE "BusinessKit"."DynamicFields"
                    SET "Name" = CASE
                        WHEN "Name" = 'Type' THEN 'type'
                        WHEN "Name" = 'Count' THEN 'count'
                        WHEN "Name" = 'parentId' THEN 'parentid'
                        WHEN "Name" = 'departmentId' THEN 'departmentid'
                        WHEN "Name" = 'positionId' THEN 'positionid'
                        END
                    WHERE "Name" IN ('Type', 'Count', 'parentId', 'departmentId', 'positionId');
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down matches rows by their current value, so any row holding one of these lowercase
            // names gets the mixed-case spelling, whatever it held before Up.
            migrationBuilder.Sql(
                """
                    UPDATE "BusinessKit"."DynamicFields"
                    SET "Name" = CASE
                        WHEN "Name" = 'type' THEN 'Type'
                        WHEN "Name" = 'count' THEN 'Count'
                        WHEN "Name" = 'parentid' THEN 'parentId'
                        WHEN "Name" = 'departmentid' THEN 'departmentId'
                        WHEN "Name" = 'positionid' THEN 'positionId'
                        END
                    WHERE "Name" IN ('type', 'count', 'parentid', 'departmentid', 'positionid');
                """);
        }
    }
}
