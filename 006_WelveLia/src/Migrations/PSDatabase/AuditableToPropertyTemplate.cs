/*
 * Reshapes the BusinessKit schema for PSDatabaseContext so that PropertyTemplates gains creation,
 * modification and deletion tracking columns. Up drops OwnerId from DynamicTables, renames OwnerId
 * to CreatedBy in UserLicenses, and adds six columns to PropertyTemplates. Down undoes these steps
 * in reverse order. Entity Framework Core finds the class through its attributes and calls Up or
 * Down depending on the direction of the migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231103061722_AuditableToPropertyTemplate")]
    public partial class AuditableToPropertyTemplate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, and Down can recreate the column but
            // not that data.
            migrationBuilder.DropColumn(
                name: "OwnerId",
                table: "DynamicTables",
                schema: "BusinessKit");

            // A rename keeps each row's value, so the old OwnerId values become CreatedBy values.
            migrationBuilder.RenameColumn(
                name: "OwnerId",
                table: "UserLicenses",
                newName: "CreatedBy",
                schema: "BusinessKit");
            
            // The column is non-nullable, so rows already in PropertyTemplates need a value, and
            // the default given here fills them.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBy",
                table: "PropertyTemplates",
                type: "uuid",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Existing rows get the year-1 DateTime as CreatedOn because the column is
            // non-nullable and no other value is supplied.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedOn",
                table: "PropertyTemplates",
                type: "timestamp with time zone",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Unspecified));

            // The deletion columns are nullable with no default, so existing rows start with null
            // DeletedBy and DeletedOn.
            migrationBuilder.AddColumn<Guid>(
                name: "DeletedBy",
                table: "PropertyTemplates",
                type: "uuid",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedOn",
                table: "PropertyTemplates",
                type: "timestamp with time zone",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "LastModifiedBy",
                table: "PropertyTemplates",
                type: "uuid",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // LastModifiedOn is nullable while LastModifiedBy is not, so existing rows end up with
            // the default LastModifiedBy and a null LastModifiedOn.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastModifiedOn",
                table: "PropertyTemplates",
                type: "timestamp with time zone",
                schema: "BusinessKit",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CreatedBy",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "CreatedOn",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "DeletedBy",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "DeletedOn",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastModifiedBy",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastModifiedOn",
                table: "PropertyTemplates",
                schema: "BusinessKit");

            // Renaming the column back returns the UserLicenses values under their OwnerId name.
            migrationBuilder.RenameColumn(
                name: "CreatedBy",
                table: "UserLicenses",
                newName: "OwnerId",
                schema: "BusinessKit");
            
            // The recreated column is nullable text with no default, so every existing
            // DynamicTables row holds null in it.
            migrationBuilder.AddColumn<string>(
                name: "OwnerId",
                table: "DynamicTables",
                type: "text",
                schema: "BusinessKit",
                nullable: true);
        }
    }
}
