/*
 * Creates a many-to-many link table that ties task record series to task recorder projects, so one
 * project can hold several series. No schema is given for this table, unlike the two BusinessKit
 * tables it references.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class MultipleSeriesForProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TaskRecordSeriesTaskRecorderProject",
                columns: table => new
                {
                    TaskRecordSeriesListId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stores each series–project pair only once, so linking the
                    // same pair twice is rejected.
                    table.PrimaryKey("PK_TaskRecordSeriesTaskRecorderProject", x => new { x.TaskRecordSeriesListId, x.TaskRecorderProjectsId });
                    // Deleting a series cascades only to its link rows. The projects it was linked
                    // to remain.
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorderProject_TaskRecordSeriesList_Ta~",
                        column: x => x.TaskRecordSeriesListId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a project likewise removes only its link rows and leaves the series
                    // intact.
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorderProject_TaskRecorderProjects_Ta~",
                        column: x => x.TaskRecorderProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
