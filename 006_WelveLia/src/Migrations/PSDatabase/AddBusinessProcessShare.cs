/*
 * Schema migration for PSDatabaseContext that adds a nullable uuid BusinessProcessId column to
 * BusinessKit.EntityShares and a unique index on BusinessProcessId, Role and SharedTo; Down
 * removes both in reverse order.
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
    [Migration("20260601180629_AddBusinessProcessShare")]
    public partial class AddBusinessProcessShare : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing share rows need no value; where the database treats nulls as
            // distinct, those rows do not collide in the unique index.
            migrationBuilder.AddColumn<Guid>(
                name: "BusinessProcessId",
                schema: "BusinessKit",
                table: "EntityShares",
                type: "uuid",
                nullable: true);

            // Allows at most one share row for each combination of process, role and SharedTo
            // target.
            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_BusinessProcessId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "BusinessProcessId", "Role", "SharedTo" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it is built on the column removed next.
            migrationBuilder.DropIndex(
                name: "IX_EntityShares_BusinessProcessId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares");

            migrationBuilder.DropColumn(
                name: "BusinessProcessId",
                schema: "BusinessKit",
                table: "EntityShares");
        }
    }
}
