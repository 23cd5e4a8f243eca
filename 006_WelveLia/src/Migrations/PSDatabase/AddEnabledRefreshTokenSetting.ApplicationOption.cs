/*
 * Adds two non-nullable settings columns to ApplicationOption in Up and removes them in Down, so
 * the two methods mirror each other. Existing rows receive the given default values.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddEnabledRefreshTokenSetting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        // The false default fills existing rows, which a non-nullable column would otherwise
        // reject.
        migrationBuilder.AddColumn<bool>(
     name: "EnabledRefreshToken",
     table: "ApplicationOption",
     type: "boolean",
     nullable: false,
     defaultValue: false);

            // Existing rows get year 1, midnight, as their expiry placeholder.
            migrationBuilder.AddColumn<DateTime>(
                name: "RefreshTokenExpireDate",
                table: "ApplicationOption",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards their stored values.
            migrationBuilder.DropColumn(
                name: "EnabledRefreshToken",
                table: "ApplicationOption");

            migrationBuilder.DropColumn(
                name: "RefreshTokenExpireDate",
                table: "ApplicationOption");
        }
    }
}
