/*
 * Reshapes the BusinessKit schema behind PSDatabaseContext. Up removes the Details and Message
 * text columns from MonitoringAlerts and adds a separate MonitoringAlertInfos table, linked to
 * alerts many-to-many through a join table. Down reverses the steps in the opposite order, so no
 * foreign key is left pointing at a table that is gone. The attributes tie the class to its
 * context and to the migration identifier that EF Core records once the migration has run.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260618200904_AddMonitoringAlertInfos")]
    public partial class AddMonitoringAlertInfos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes the text stored in it. Nothing here copies that text
            // into the new tables first, so existing alert details are gone after Up.
            migrationBuilder.DropColumn(
                name: "Details",
                schema: "BusinessKit",
                table: "MonitoringAlerts");

            migrationBuilder.DropColumn(
                name: "Message",
                schema: "BusinessKit",
                table: "MonitoringAlerts");

            // Each info row is keyed by Id alone and has no column pointing at an alert; its links
            // to alerts live only in the join table.
            migrationBuilder.CreateTable(
                name: "MonitoringAlertInfos",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InfoType = table.Column<int>(type: "integer", nullable: false),
                    AlertInfoKey = table.Column<string>(type: "text", nullable: true),
                    AlertObjectsCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringAlertInfos", x => x.Id);
                });

            // The composite key below means each info and alert pair can be linked at most once.
            migrationBuilder.CreateTable(
                name: "MonitoringAlertMonitoringAlertInfo",
                schema: "BusinessKit",
                columns: table => new
                {
                    MonitoringAlertInfosId = table.Column<Guid>(type: "uuid", nullable: false),
                    MonitoringAlertsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringAlertMonitoringAlertInfo", x => new { x.MonitoringAlertInfosId, x.MonitoringAlertsId });
                    // Cascade on both keys means deleting an info or an alert removes its link
                    // rows, but never the row on the other side.
                    table.ForeignKey(
                        name: "FK_MonitoringAlertMonitoringAlertInfo_MonitoringAlertInfos_Infos~",
                        column: x => x.MonitoringAlertInfosId,
                        principalSchema: "BusinessKit",
                        principalTable: "MonitoringAlertInfos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MonitoringAlertMonitoringAlertInfo_MonitoringAlerts_Monito~",
                        column: x => x.MonitoringAlertsId,
                        principalSchema: "BusinessKit",
                        principalTable: "MonitoringAlerts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The composite key begins with MonitoringAlertInfosId, so it does not help lookups by
            // alert. This index serves finding the infos of a given alert and the cascade from
            // MonitoringAlerts.
            migrationBuilder.CreateIndex(
                name: "IX_MonitoringAlertMonitoringAlertInfo_MonitoringAlertsId",
                schema: "BusinessKit",
                table: "MonitoringAlertMonitoringAlertInfo",
                column: "MonitoringAlertsId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The join table goes first because its foreign keys reference MonitoringAlertInfos,
            // which could not be dropped while those keys exist.
            migrationBuilder.DropTable(
                name: "MonitoringAlertMonitoringAlertInfo",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MonitoringAlertInfos",
                schema: "BusinessKit");

            // The columns come back as nullable text with no values, since Up kept nothing of
            // their contents. Rolling back also discards every info row.
            migrationBuilder.AddColumn<string>(
                name: "Details",
                schema: "BusinessKit",
                table: "MonitoringAlerts",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Message",
                schema: "BusinessKit",
                table: "MonitoringAlerts",
                type: "text",
                nullable: true);
        }
    }
}
