/*
 * Migration for AllocationEntries in the ProcessModeling schema that replaces the xmin row-version
 * column with a bigint ConcurrencyVersion column; Down undoes the swap in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260909085550_AddAllocationConcurrencyVersion")]
    public partial class AddAllocationConcurrencyVersion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Up removes the xmin mapping first and then adds the replacement column.
            migrationBuilder.DropColumn(
                name: "xmin",
                schema: "ProcessModeling",
                table: "AllocationEntries");

            // Because the column is non-nullable with default 0, it can be added to a populated
            // table and every existing row starts at version 0.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "ProcessModeling",
                table: "AllocationEntries",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the new column first, discarding any version numbers stored in it.
            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "ProcessModeling",
                table: "AllocationEntries");

            // Restores xmin as a PostgreSQL xid column mapped to uint, with rowVersion marking it
            // as the row-version concurrency token.
            migrationBuilder.AddColumn<uint>(
                name: "xmin",
                schema: "ProcessModeling",
                table: "AllocationEntries",
                type: "xid",
                rowVersion: true,
                nullable: false,
                defaultValue: 0u);
        }
    }
}
