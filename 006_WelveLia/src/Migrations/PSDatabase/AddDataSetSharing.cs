/*
 * Moves the BusinessKit.EntityShares table from linking shares to DynamicTables to linking them to
 * DataSets. Up removes the DynamicTableId foreign key, index and column, then adds a DataSetId
 * column with the same unique index and cascade rule. Down reverses those steps in mirror order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250715120337_AddDataSetSharing")]
    public partial class AddDataSetSharing : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key and index both depend on DynamicTableId, so they are dropped before
            // the column itself.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityShares_DynamicTables_DynamicTableId",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropIndex(
                name: "IX_EntityShares_DynamicTableId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares");

            // Dropping the column discards every stored DynamicTableId value, so existing share
            // rows lose their table link. Nothing copies those values into DataSetId.
            migrationBuilder.DropColumn(
                name: "DynamicTableId",
                schema: "BusinessKit",
                table: "EntityShares");

            // The new column is nullable, so share rows already in the table stay valid with no
            // DataSetId.
            migrationBuilder.AddColumn<Guid>(
                name: "DataSetId",
                schema: "BusinessKit",
                table: "EntityShares",
                type: "uuid",
                nullable: true);

            // This allows at most one share per data set, role and recipient. With the uuid type
            // used here, PostgreSQL treats NULLs as distinct by default, so rows without a
            // DataSetId do not clash.
            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_DataSetId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "DataSetId", "Role", "SharedTo" },
                unique: true);

            // With cascade, deleting a DataSets row also deletes all of its EntityShares rows.
            migrationBuilder.AddForeignKey(
                name: "FK_EntityShares_DataSets_DataSetId",
                schema: "BusinessKit",
                table: "EntityShares",
                column: "DataSetId",
                principalSchema: "BusinessKit",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This undoes Up in reverse order. The key and index are removed before DataSetId is
            // dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityShares_DataSets_DataSetId",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropIndex(
                name: "IX_EntityShares_DataSetId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropColumn(
                name: "DataSetId",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.AddColumn<Guid>(
                name: "DynamicTableId",
                schema: "BusinessKit",
                table: "EntityShares",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_DynamicTableId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "DynamicTableId", "Role", "SharedTo" },
                unique: true);

            // This restores the earlier cascade from DynamicTables.Id.
            migrationBuilder.AddForeignKey(
                name: "FK_EntityShares_DynamicTables_DynamicTableId",
                schema: "BusinessKit",
                table: "EntityShares",
                column: "DynamicTableId",
                principalSchema: "BusinessKit",
                principalTable: "DynamicTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
