/*
 * Entity Framework Core migration for PSDatabaseContext that adds a nullable uuid column,
 * DataSetObjectId, to table Reference3DView, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260817070902_AddDataSetObjectSource")]
    public partial class AddDataSetObjectSource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default value, so existing rows simply get NULL.
            migrationBuilder.AddColumn<System.Guid>(
                name: "DataSetObjectId",
                table: "Reference3DView",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column together with any identifiers stored in it.
            migrationBuilder.DropColumn(
                name: "DataSetObjectId",
                table: "Reference3DView");
        }
    }
}
