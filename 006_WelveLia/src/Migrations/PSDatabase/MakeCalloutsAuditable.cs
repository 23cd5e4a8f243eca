/*
 * Adds six audit columns to the Callout table in the BusinessKit schema and removes them again on
 * rollback, as an Entity Framework Core migration bound to PSDatabaseContext. Up adds a creator,
 * creation time, deleter, deletion time, last modifier and last modification time. Down drops the
 * same six columns, so the two methods must stay in step when a column is added or renamed here.
 */
#pragma warning disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231130130722_MakeCalloutsAuditable")]
    public partial class MakeCalloutsAuditable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default value is what fills it for rows that
            // already exist; in PostgreSQL, adding a NOT NULL column without a default fails when
            // the table has rows.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBy",
                table: "Callout",
                type: "uuid",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Also non-nullable and given a default for existing rows; the value uses
            // DateTimeKind.Unspecified while the column type is timestamp with time zone.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedOn",
                table: "Callout",
                type: "timestamp with time zone",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            // The deletion pair is nullable with no default, so existing rows get null in both
            // columns.
            migrationBuilder.AddColumn<Guid>(
                name: "DeletedBy",
                table: "Callout",
                type: "uuid",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedOn",
                table: "Callout",
                type: "timestamp with time zone",
                nullable: true,
                schema: "BusinessKit");

            // Non-nullable with a default, whereas the matching LastModifiedOn column below is
            // nullable.
            migrationBuilder.AddColumn<Guid>(
                name: "LastModifiedBy",
                table: "Callout",
                type: "uuid",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<DateTime>(
                name: "LastModifiedOn",
                table: "Callout",
                type: "timestamp with time zone",
                nullable: true,
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any audit values already stored in these columns.
            migrationBuilder.DropColumn(
                name: "CreatedBy",
                table: "Callout",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "CreatedOn",
                table: "Callout",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "DeletedBy",
                table: "Callout",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "DeletedOn",
                table: "Callout",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastModifiedBy",
                table: "Callout",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "LastModifiedOn",
                table: "Callout",
                schema: "BusinessKit");
        }
    }
}
