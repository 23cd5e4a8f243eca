/*
 * An Entity Framework Core migration for the PSDatabaseContext that adds two required boolean
 * flags, ShowAdditionalColumnTitle and ShowMainColumnTitle, to the
 * BusinessKit.DataSetPropertyTemplates table. Down removes them again.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260625093528_AddDataSetColumnTitleSettings")]
    public partial class AddDataSetColumnTitleSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value. The default of false
            // fills them in when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "ShowAdditionalColumnTitle",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "ShowMainColumnTitle",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards the stored flags. Rolling back and reapplying leaves
            // every row at false.
            migrationBuilder.DropColumn(
                name: "ShowAdditionalColumnTitle",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");

            migrationBuilder.DropColumn(
                name: "ShowMainColumnTitle",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");
        }
    }
}
