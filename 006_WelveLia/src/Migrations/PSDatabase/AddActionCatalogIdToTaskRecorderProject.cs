/*
 * An EF Core migration for PSDatabaseContext that adds two nullable uuid columns,
 * ActionCatalogFieldId and ActionCatalogId, to BusinessKit.TaskRecorderProjects. Only
 * ActionCatalogId gets an index and a foreign key to DataSets.Id. Down undoes Up in reverse order.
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
    [Migration("20260203092203_AddActionCatalogIdToTaskRecorderProject")]
    public partial class AddActionCatalogIdToTaskRecorderProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows get NULL and need no default value.
            migrationBuilder.AddColumn<Guid>(
                name: "ActionCatalogFieldId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "uuid",
                nullable: true);

            // Indexing the referencing column lets joins and the SET NULL step find matching
            // projects without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "ActionCatalogId");

            // When a DataSets row is deleted, projects that point to it keep existing and their
            // ActionCatalogId becomes NULL. This needs the column to be nullable.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjects_DataSets_ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "ActionCatalogId",
                principalSchema: "BusinessKit",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is removed before the index and column it depends on, the reverse of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjects_DataSets_ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjects_ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // Dropping the columns discards any values stored in them, so a rollback loses this
            // data.
            migrationBuilder.DropColumn(
                name: "ActionCatalogFieldId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropColumn(
                name: "ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");
        }
    }
}
