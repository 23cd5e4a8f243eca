/*
 * Changes the foreign key from ProcessModeling.AllocationSettings.BaseFtePropertyFieldId to
 * BusinessKit.DataSetFields.Id so that deleting a referenced field row sets the column to null,
 * while Down restores the key with no delete action.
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
    [Migration("20260821051052_AllocationSettingsBaseFteFieldFallback")]
    public partial class AllocationSettingsBaseFteFieldFallback : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The delete rule is part of the constraint definition, so the key is dropped first
            // and recreated under the same name instead of being altered in place.
            migrationBuilder.DropForeignKey(
                name: "FK_AllocationSettings_DataSetFields_BaseFtePropertyFieldId",
                schema: "ProcessModeling",
                table: "AllocationSettings");

            // SetNull only works if BaseFtePropertyFieldId accepts nulls, and this migration
            // leaves the column unchanged.
            migrationBuilder.AddForeignKey(
                name: "FK_AllocationSettings_DataSetFields_BaseFtePropertyFieldId",
                schema: "ProcessModeling",
                table: "AllocationSettings",
                column: "BaseFtePropertyFieldId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Uses the same drop-then-recreate order as Up and reverses only the delete rule.
            migrationBuilder.DropForeignKey(
                name: "FK_AllocationSettings_DataSetFields_BaseFtePropertyFieldId",
                schema: "ProcessModeling",
                table: "AllocationSettings");

            // Leaving out onDelete falls back to AddForeignKey's default,
            // ReferentialAction.NoAction, so deleting a field row that is still referenced fails
            // again.
            migrationBuilder.AddForeignKey(
                name: "FK_AllocationSettings_DataSetFields_BaseFtePropertyFieldId",
                schema: "ProcessModeling",
                table: "AllocationSettings",
                column: "BaseFtePropertyFieldId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetFields",
                principalColumn: "Id");
        }
    }
}
