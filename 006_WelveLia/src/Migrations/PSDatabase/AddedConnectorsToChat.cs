/*
 * Entity Framework Core migration: Up adds a nullable Guid-list column to the BusinessKit.Chats
 * table, and Down drops it again, reversing the change.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240228122611_AddedConnectorsToChat")]
    public partial class AddedConnectorsToChat : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows hold null rather than an empty array. The
            // PostgreSQL type uuid[] stores the list as an array.
            migrationBuilder.AddColumn<List<Guid>>(
                name: "ToConnectorsIds",
                schema: "BusinessKit",
                table: "Chats",
                type: "uuid[]",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any connector ids stored in it.
            migrationBuilder.DropColumn(
                name: "ToConnectorsIds",
                schema: "BusinessKit",
                table: "Chats");
        }
    }
}
