/*
 * Schema migration for PSDatabaseContext that adds a required boolean WebActivities column to
 * BusinessKit.DataCollectionRules in Up and removes it again in Down.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

// ReSharper disable once CheckNamespace
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable IDE0060 // Remove unused parameter
#pragma warning disable RCS1208
namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240610120038_AddWebActivitiesFieldsToDataCollectionRule")]
    public partial class AddWebActivitiesFieldsToDataCollectionRule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column needs a value in rows that already exist, so the default of
            // true fills them and any row later inserted without the column.
            migrationBuilder.AddColumn<bool>(
                schema: "BusinessKit",
                name: "WebActivities",
                table: "DataCollectionRules",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards stored WebActivities values, and reapplying Up resets every row to
            // true.
            migrationBuilder.DropColumn(
                schema: "BusinessKit",
                name: "WebActivities",
                table: "DataCollectionRules");
        }
    }
}
#pragma warning restore IDE1006
#pragma warning restore IDE0060
#pragma warning restore RCS1208
