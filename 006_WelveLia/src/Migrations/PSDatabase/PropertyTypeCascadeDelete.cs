/*
 * Switches the foreign key from DataSets.PropertyTypeId to Types.Id in the BusinessKit schema so
 * that deleting a type also deletes its data sets. Down restores the key without a delete action.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250716062613_PropertyTypeCascadeDelete")]
    public partial class PropertyTypeCascadeDelete : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key's delete rule can't be changed in place, so the key is dropped and then
            // recreated under the same name.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");

            // With Cascade, deleting a Types row deletes every DataSets row that references it.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId",
                principalSchema: "BusinessKit",
                principalTable: "Types",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped first here too, because adding a key with an existing name would
            // fail.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");

            // Without onDelete, the default action applies, so deletes no longer cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId",
                principalSchema: "BusinessKit",
                principalTable: "Types",
                principalColumn: "Id");
        }
    }
}
