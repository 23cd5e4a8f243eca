/*
 * EF Core schema migration for PSDatabaseContext that adds two non-nullable boolean flag columns
 * to the BusinessKit TaskRecordProjectTaskTemplateEvent table, and drops them again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240605141245_OptionalParamsForEvents")]
    public partial class OptionalParamsForEvents : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the false default gives every existing row a
            // value; without it, adding the column to a populated table would fail.
            migrationBuilder.AddColumn<bool>(
                "HasParamsMask",
                "TaskRecordProjectTaskTemplateEvent",
                "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            // Added the same way, so existing events start as not optional.
            migrationBuilder.AddColumn<bool>(
                "IsOptional",
                "TaskRecordProjectTaskTemplateEvent",
                "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards any stored flag values, and reapplying Up resets them to false.
            migrationBuilder.DropColumn("HasParamsMask", "TaskRecordProjectTaskTemplateEvent", "BusinessKit");

            migrationBuilder.DropColumn("IsOptional", "TaskRecordProjectTaskTemplateEvent", "BusinessKit");
        }
    }
}
