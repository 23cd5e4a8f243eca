/*
 * Adds a nullable PublishDate timestamp column to the BusinessKit Nodes table for
 * PSDatabaseContext, and removes it when the migration is reverted.
 */
using System;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230922110405_AddedPublishDate")]
    public partial class AddedPublishDate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with a null default, so existing Nodes rows need no backfill and simply
            // have no publish date.
            migrationBuilder.AddColumn<DateTime>(
                name: "PublishDate",
                table: "Nodes",
                type: "timestamp with time zone",
                defaultValue: null,
                schema: "BusinessKit",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards any publish dates stored since Up ran.
            migrationBuilder.DropColumn(
                name: "PublishDate",
                table: "Nodes",
                schema: "BusinessKit");
        }
    }
}
