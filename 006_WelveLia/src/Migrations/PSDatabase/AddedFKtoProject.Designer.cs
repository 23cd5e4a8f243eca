using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230905100018_AddedFKtoProject")]
    public partial class AddedFKtoProject : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Status",
                table: "E2EProcessStepPropertiesStatus",
                schema: "BusinessKit");

            migrationBuilder.AddColumn<Guid>(
                name: "ProjectId",
                table: "Nodes",
                type: "uuid",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.CreateIndex(
                name: "IX_Nodes_ProjectId",
                table: "Nodes",
                column: "ProjectId",
                schema: "BusinessKit");

            migrationBuilder.AddForeignKey(
                name: "FK_Nodes_TaskRecorderProjects_ProjectId",
                table: "Nodes",
                column: "ProjectId",
                principalTable: "TaskRecorderProjects",
                schema: "BusinessKit",
                principalSchema: "BusinessKit",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Nodes_TaskRecorderProjects_ProjectId",
                table: "Nodes",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_ProjectId",
                table: "Nodes",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "Nodes",
                schema: "BusinessKit");

            migrationBuilder.AddColumn<bool>(
                name: "Status",
                table: "E2EProcessStepPropertiesStatus",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                schema: "BusinessKit");
        }
    }
}
