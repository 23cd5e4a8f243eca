using System;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231010090059_SourceAsPropForNode")]
    public partial class SourceAsPropForNode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>("SourceVersion", "Nodes", "integer", default(bool?), default(int?), false, "BusinessKit", true);

            migrationBuilder.CreateIndex("IX_Nodes_SourceId_SourceVersion", "Nodes", new[] { "SourceId", "SourceVersion" }, "BusinessKit");

            migrationBuilder.AddForeignKey("FK_Nodes_Nodes_SourceId_SourceVersion", "Nodes", new[] { "SourceId", "SourceVersion" }, "Nodes", "BusinessKit", "BusinessKit", new[] { "Id", "Version" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey("FK_Nodes_Nodes_SourceId_SourceVersion", "Nodes", "BusinessKit");

            migrationBuilder.DropIndex("IX_Nodes_SourceId_SourceVersion", "Nodes", "BusinessKit");

            migrationBuilder.DropColumn("SourceVersion", "Nodes", "BusinessKit");
        }
    }
}
