/*
 * Migration that makes the foreign key from DataSetProperties.PropertyId to Property.Id in the
 * BusinessKit schema cascade deletes, while Down restores restrict. Each direction drops the key
 * and re-creates it under the same name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250611044907_AddDataSetPropertyDeleteCascade")]
    public partial class AddDataSetPropertyDeleteCascade : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The drop has to come first because the add reuses this constraint name.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetProperties_Property_PropertyId",
                schema: "BusinessKit",
                table: "DataSetProperties");

            // With Cascade, deleting a Property row also removes every DataSetProperties row whose
            // PropertyId points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetProperties_Property_PropertyId",
                schema: "BusinessKit",
                table: "DataSetProperties",
                column: "PropertyId",
                principalSchema: "BusinessKit",
                principalTable: "Property",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Frees the constraint name again for the restrict version.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetProperties_Property_PropertyId",
                schema: "BusinessKit",
                table: "DataSetProperties");

            // Restrict makes the database refuse to delete a Property while any DataSetProperties
            // row still references it.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetProperties_Property_PropertyId",
                schema: "BusinessKit",
                table: "DataSetProperties",
                column: "PropertyId",
                principalSchema: "BusinessKit",
                principalTable: "Property",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
