using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddManyRecorderToLog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TaskRecorderTaskRecorderProjectLog",
                columns: table => new
                {
                    RecordersId = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskRecorderProjectLogId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderTaskRecorderProjectLog", x => new { x.RecordersId, x.TaskRecorderProjectLogId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProjectLog_TaskRecorderProjectLogs_~",
                        column: x => x.TaskRecorderProjectLogId,
                        principalTable: "TaskRecorderProjectLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProjectLog_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
