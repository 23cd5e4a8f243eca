/*
 * Entity Framework Core migration for PSDatabaseContext that drops the NodeNode table from the
 * BusinessKit schema on upgrade and recreates its empty structure on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231010085801_RemoveSourcesAndGroupsProps")]
    public partial class RemoveSourcesAndGroupsProps : Migration
    {

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards all of its rows; Down restores only the columns and
            // index, not the data.
            migrationBuilder.DropTable("NodeNode", "BusinessKit");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each side is a Guid id plus an integer version, stored as non-nullable uuid and
            // integer columns.
            migrationBuilder.CreateTable("NodeNode", (table) => new { SourcesId = table.Column<Guid>("uuid", nullable: false), SourcesVersion = table.Column<int>("integer", nullable: false), GroupsId = table.Column<Guid>("uuid", nullable: false), GroupsVersion = table.Column<int>("integer", nullable: false) }, "BusinessKit");

            // Non-unique index on the Sources pair only; the Groups pair gets no index here.
            migrationBuilder.CreateIndex("IX_NodeNode_SourcesId_SourcesVersion", "NodeNode", new string[2]
            {
            "SourcesId",
            "SourcesVersion"
            }, "BusinessKit", false, null, null);
        }
    }
}
