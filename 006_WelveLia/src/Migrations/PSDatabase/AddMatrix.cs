/*
 * Reverses this migration by dropping three tables from the BusinessKit schema, removing their
 * data along with them.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddMatrix : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MatrixAdditionalProperties is dropped first, ahead of MatrixMaps and Matrices.
            migrationBuilder.DropTable(
                name: "MatrixAdditionalProperties",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MatrixMaps",
                schema: "BusinessKit");

            // Matrices is dropped last, after the other two tables are gone.
            migrationBuilder.DropTable(
                name: "Matrices",
                schema: "BusinessKit");
        }
    }
}
