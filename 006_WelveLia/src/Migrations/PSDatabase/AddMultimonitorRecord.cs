/*
 * An Entity Framework Core migration for PSDatabaseContext. Up adds a nullable SynchronisationId
 * uuid column to BusinessKit.TaskRecords and rebuilds the MatadataEvents TaskRecordId index as
 * non-unique. Down undoes both steps and restores the unique index.
 */
namespace WelveLia.Migrations.PSDatabase
{
    using System;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;
    using WelveLia.Infrastructure.Persistence.Context;

    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231011084234_AddMultimonitorRecord")]
    public partial class AddMultimonitorRecord : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Ups the specified migration builder.
        /// </summary>
        /// <param name="migrationBuilder">The migration builder.</param>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped and recreated under the same name because that is how it
            // changes from unique to non-unique; the drop has to come first or the names would
            // clash.
            migrationBuilder.DropIndex(
                name: "IX_MatadataEvents_TaskRecordId",
                table: "MatadataEvents",
                schema: "BusinessKit");

            // Because the column is nullable, existing rows get null and no default value is
            // needed.
            migrationBuilder.AddColumn<Guid>(
                name: "SynchronisationId",
                schema: "BusinessKit",
                table: "TaskRecords",
                type: "uuid",
                nullable: true);

            // Leaving out unique makes this index non-unique, so several MatadataEvents rows may
            // share one TaskRecordId.
            migrationBuilder.CreateIndex(
                name: "IX_MatadataEvents_TaskRecordId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "TaskRecordId");
        }

        /// <summary>
        /// Downs the specified migration builder.
        /// </summary>
        /// <param name="migrationBuilder">The migration builder.</param>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up step for step so the index name is free before it is recreated.
            migrationBuilder.DropIndex(
                name: "IX_MatadataEvents_TaskRecordId",
                table: "MatadataEvents",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "SynchronisationId",
                schema: "BusinessKit",
                table: "TaskRecords");

            // Recreating the index as unique will fail if rows with duplicate TaskRecordId values
            // were stored while the non-unique index was in place.
            migrationBuilder.CreateIndex(
                name: "IX_MatadataEvents_TaskRecordId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "TaskRecordId",
                unique: true);
        }
    }
}
