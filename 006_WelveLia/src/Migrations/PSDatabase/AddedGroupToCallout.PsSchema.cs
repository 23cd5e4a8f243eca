/*
 * Adds an optional link from each ps.Callout row to a ps.Group row: Up adds a nullable uuid
 * GroupID column, indexes it and ties it to Group.ID by foreign key. Down removes these three in
 * reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddedGroupToCallout : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Callout rows need no group value when the column is added.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupID",
                schema: "ps",
                table: "Callout",
                type: "uuid",
                nullable: true);

            // Indexes the new foreign key column so lookups of callouts by group need not scan the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_Callout_GroupID",
                schema: "ps",
                table: "Callout",
                column: "GroupID");

            // No onDelete is passed, so EF Core's default action applies when a referenced Group
            // row is deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_Callout_Group_GroupID",
                schema: "ps",
                table: "Callout",
                column: "GroupID",
                principalSchema: "ps",
                principalTable: "Group",
                principalColumn: "ID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up in reverse, dropping the constraint before the index and column it covers.
            migrationBuilder.DropForeignKey(
                name: "FK_Callout_Group_GroupID",
                schema: "ps",
                table: "Callout");

            migrationBuilder.DropIndex(
                name: "IX_Callout_GroupID",
                schema: "ps",
                table: "Callout");

            // Any group links stored in existing rows are lost once this column is dropped.
            migrationBuilder.DropColumn(
                name: "GroupID",
                schema: "ps",
                table: "Callout");
        }
    }
}
