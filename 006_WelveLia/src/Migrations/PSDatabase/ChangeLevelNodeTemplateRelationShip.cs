/*
 * Switches the NodeTemplates-to-LevelSettings foreign key in the BusinessKit schema to cascade on
 * delete, and Down reverts it to a key with no delete action. Each direction drops the key before
 * re-adding it under the same name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231027095906_ChangeLevelNodeTemplateRelationShip")]
    public partial class ChangeLevelNodeTemplateRelationShip : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint must be removed first, or re-adding one with the same name would
            // collide.
            migrationBuilder.DropForeignKey(
                name: "FK_NodeTemplates_LevelSettings_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            // With Cascade, deleting a LevelSettings row also deletes every NodeTemplates row
            // whose LevelId points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_NodeTemplates_LevelSettings_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "LevelId",
                principalSchema: "BusinessKit",
                principalTable: "LevelSettings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_NodeTemplates_LevelSettings_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            // Omitting onDelete falls back to EF Core's NoAction default, so deleting a level that
            // node templates still reference fails again.
            migrationBuilder.AddForeignKey(
                name: "FK_NodeTemplates_LevelSettings_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "LevelId",
                principalSchema: "BusinessKit",
                principalTable: "LevelSettings",
                principalColumn: "Id");
        }
    }
}
