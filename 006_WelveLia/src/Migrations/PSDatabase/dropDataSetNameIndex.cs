/*
 * EF Core migration for PSDatabaseContext in the BusinessKit schema. Up removes the unique index
 * on DataSets.Name and adds a nullable text column, OldDynamicFieldName, to DataSetFields. Down
 * reverses both steps in the opposite order.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250707114318_dropDataSetNameIndex")]
    public partial class dropDataSetNameIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the unique index lets several DataSets rows share the same Name.
            migrationBuilder.DropIndex(
                name: "IX_DataSet_Name",
                table: "DataSets",
                schema: "BusinessKit");

            // The column is nullable, so existing rows get null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "OldDynamicFieldName",
                table: "DataSetFields",
                type: "text",
                nullable: true,
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it since Up ran.
            migrationBuilder.DropColumn(
                name: "OldDynamicFieldName",
                table: "DataSetFields",
                schema: "BusinessKit");

            // Recreating the unique index fails if duplicate Names were written while the index
            // was absent.
            migrationBuilder.CreateIndex(
                name: "IX_DataSet_Name",
                table: "DataSets",
                column: "Name",
                schema: "BusinessKit",
                unique: true);
        }
    }
}
