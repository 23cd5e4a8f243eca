/*
 * Replaces a single nullable series reference on each task recorder project with a many-to-many
 * join table in the BusinessKit schema. Up creates the join table, copies every existing non-null
 * reference into it, indexes it, and only then drops the old foreign key, index and column. The
 * copy has to run before the drop, or the existing links would be lost. Down drops the join table
 * and re-adds the nullable column with its unique index and foreign key. It writes no pairs back,
 * so after a rollback every project's series reference is null.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250321141115_MultipleSeriesForProject")]
    public partial class MultipleSeriesForProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TaskRecordSeriesTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    TaskRecordSeriesListId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each series and project pair at most once. The copy
                    // below cannot hit a duplicate because each project row yields at most one
                    // pair.
                    table.PrimaryKey("PK_TaskRecordSeriesTaskRecorderProject", x => new { x.TaskRecordSeriesListId, x.TaskRecorderProjectsId });
                    // Deleting a series removes its join rows but leaves the projects themselves
                    // in place.
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorderProject_TaskRecordSeriesList_Ta~",
                        column: x => x.TaskRecordSeriesListId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a project likewise removes only its own join rows, so the series
                    // survive.
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorderProject_TaskRecorderProjects_Ta~",
                        column: x => x.TaskRecorderProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Move NOT NULL values from the TaskRecordSeriesId column.
            migrationBuilder.Sql(@"
                INSERT INTO ""BusinessKit"".""TaskRecordSeriesTaskRecorderProject"" (""TaskRecordSeriesListId"", ""TaskRecorderProjectsId"")
                SELECT ""TaskRecordSeriesId"", ""Id""
                FROM ""BusinessKit"".""TaskRecorderProjects""
                WHERE ""TaskRecordSeriesId"" IS NOT NULL;
            ");

            // Create the index.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordSeriesTaskRecorderProject_TaskRecorderProjectsId",
                schema: "BusinessKit",
                table: "TaskRecordSeriesTaskRecorderProject",
                column: "TaskRecorderProjectsId");

            // Drop the old relationship.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjects_TaskRecordSeriesList_TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // Drop the old index.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjects_TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // Drop the old column.
            migrationBuilder.DropColumn(
                name: "TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table first discards every stored pair, since none of them are copied
            // into the column re-added below.
            migrationBuilder.DropTable(
                name: "TaskRecordSeriesTaskRecorderProject",
                schema: "BusinessKit");

            // The column is nullable because every existing row gets null when it is re-added.
            migrationBuilder.AddColumn<int>(
                name: "TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "integer",
                nullable: true);

            // The unique index limits each non-null series id to one project row. PostgreSQL still
            // allows many null values in a unique index, so the null-filled rows do not conflict.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "TaskRecordSeriesId",
                unique: true);

            // This key uses NoAction rather than the Cascade on the join table, so deleting a
            // series that a project still references is rejected instead of removing the project.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjects_TaskRecordSeriesList_TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "TaskRecordSeriesId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecordSeriesList",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
