/*
 * Entity Framework Core migration for PSDatabaseContext that adds a nullable uuid column GroupId
 * to the BusinessKit.Callout table in Up and drops it again in Down.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230918074231_AddedGroupToCallout")]
    public partial class AddedGroupToCallout : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Callout rows take null and no default value is
            // needed.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupId",
                schema: "BusinessKit",
                table: "Callout",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored GroupId, and running Up again brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "GroupId",
                schema: "BusinessKit",
                table: "Callout");
        }
    }
}
