/*
 * Adds a nullable PublishedAt timestamp column to EventStore.PublishedVersions and fills it from
 * each row's Timestamp; Down drops it again. The column must be added before the UPDATE runs,
 * since the SQL refers to it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260419202717_AddPublishedAtToPublishedVersions")]
    public partial class AddPublishedAtToPublishedVersions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so that existing rows can take the new column before any value exists for
            // them.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "PublishedAt",
                schema: "EventStore",
                table: "PublishedVersions",
                type: "timestamp with time zone",
                nullable: true);

            // Backfills rows whose PublishedAt is still null from Timestamp. Rows that already
            // hold a value keep it.
            migrationBuilder.Sql("""
                UPDATE "EventStore"."PublishedVersions"
                SET "PublishedAt" = "Timestamp"
                WHERE "PublishedAt" IS NULL
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every PublishedAt value, including the backfilled ones.
            // Timestamp itself is left unchanged.
            migrationBuilder.DropColumn(
                name: "PublishedAt",
                schema: "EventStore",
                table: "PublishedVersions");
        }
    }
}
