/*
 * Rolls back the AddDataSet migration by dropping four tables from the BusinessKit schema, one at
 * a time in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddDataSet : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Relationships and fields are dropped before DataSets, because most databases refuse
            // to drop a table that other tables still reference.
            migrationBuilder.DropTable(
                name: "DataSetRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSets",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "OrganizationalStructure",
                schema: "BusinessKit");
        }
    }
}
