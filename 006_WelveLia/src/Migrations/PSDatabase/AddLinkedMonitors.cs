/*
 * An Entity Framework Core migration that lets each TaskRecorders row in the BusinessKit schema
 * point at another row of the same table. Up adds a nullable LinkedToMonitorId integer column, an
 * index on it, and a foreign key to the table's own Id. Down removes the three in reverse order,
 * because the key depends on the column.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Domain;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231005083608_AddLinkedMonitors")]
    public partial class AddLinkedMonitors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows stay valid with no value, and a null means the row links
            // to nothing.
            migrationBuilder.AddColumn<int>(
                name: "LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "LinkedToMonitorId");

            // Self-reference back to TaskRecorders.Id. NoAction makes PostgreSQL refuse to delete
            // a row that other rows still link to, instead of cascading or nulling the links.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_TaskRecorders_LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "LinkedToMonitorId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key must go before its column can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_TaskRecorders_LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorders_LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            // Any stored links are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders");
        }
    }
}
