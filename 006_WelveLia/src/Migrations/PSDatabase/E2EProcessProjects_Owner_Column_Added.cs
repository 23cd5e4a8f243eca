/*
 * An Entity Framework Core migration for PSDatabaseContext that adds an Owner text column to the
 * BusinessKit.E2EProcessProjects table in Up and removes it in Down.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230920060820_E2EProcessProjects_Owner_Column_Added")]
    public partial class E2EProcessProjects_Owner_Column_Added : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get null and the column can be added
            // without a default value.
            migrationBuilder.AddColumn<string>(
                name: "Owner",
                schema: "BusinessKit",
                table: "E2EProcessProjects",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column and loses any Owner values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "Owner",
                schema: "BusinessKit",
                table: "E2EProcessProjects");
        }
    }
}
