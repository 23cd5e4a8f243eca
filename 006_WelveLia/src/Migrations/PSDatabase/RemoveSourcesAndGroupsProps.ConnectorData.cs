/*
 * Schema migration that, when applied, adds a nullable modification timestamp to connector data
 * and creates a link table pairing task instances with connector data in the ps_tablespace
 * tablespace; reverting drops the table and then the column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class RemoveSourcesAndGroupsProps : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing connector data rows need no default value when the column is
            // added.
            migrationBuilder.AddColumn<DateTime>(
                name: "last_modification_time",
                table: "tb_connector_data",
                type: "timestamp with time zone",
                nullable: true);

            // The anonymous property names are what the key and foreign-key lambdas refer to,
            // while the database columns carry the '#'-prefixed names.
            migrationBuilder.CreateTable(
                name: "tb_task_instance_#_connector_data",
                columns: table => new
                {
                    task_instance_id = table.Column<Guid>(name: "#task_instance_id", type: "uuid", nullable: false),
                    connector_data_id = table.Column<Guid>(name: "#connector_data_id", type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each task instance and connector data pair only
                    // once; because it leads with task_instance_id, lookups by connector data
                    // alone rely on the index created afterwards.
                    table.PrimaryKey("pk_tb_task_instance_#_connector_data", x => new { x.task_instance_id, x.connector_data_id });
                    // Deleting a connector data row also deletes its link rows.
                    table.ForeignKey(
                        name: "fk_tb_task_instance_#_connector_data_tb_connector_data_#_conne~",
                        column: x => x.connector_data_id,
                        principalTable: "tb_connector_data",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so the database blocks deleting a task instance that
                    // still has link rows instead of cascading.
                    table.ForeignKey(
                        name: "fk_tb_task_instance_#_connector_data_tb_task_instances_#_task__",
                        column: x => x.task_instance_id,
                        principalTable: "tb_task_instances",
                        principalColumn: "id");
                })
                .Annotation("Npgsql:TableTablespace", "ps_tablespace");

            migrationBuilder.CreateIndex(
                name: "ix_tb_task_instance_#_connector_data_#connector_data_id",
                table: "tb_task_instance_#_connector_data",
                column: "#connector_data_id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up in opposite order.
            migrationBuilder.DropTable(
                name: "tb_task_instance_#_connector_data");

            migrationBuilder.DropColumn(
                name: "last_modification_time",
                table: "tb_connector_data");
        }
    }
}
