/*
 * Replaces four boolean flag columns on BusinessKit.TaskRecorders with one packed LicensedMode
 * column, and undoes that on rollback. Up adds the new column, fills it from the old flags in SQL,
 * then drops the flags. Down drops LicensedMode and re-adds the four flags.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240117102528_RefactoringMonitorLicModeLogic")]
    public partial class RefactoringMonitorLicModeLogic : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 lets the non-null column be added to rows that already exist,
            // before the update below fills in real values. The byte property is stored as
            // smallint.
            migrationBuilder.AddColumn<byte>(
                name: "LicensedMode",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "smallint",
                nullable: false,
                defaultValue: (byte)0);

            // Each boolean is cast to 0 or 1 and multiplied by its weight, so every row gets the
            // sum of the weights of its true flags. For example, a row with only Activated and
            // IsDarkRecorder true gets 1 + 16 = 17. The largest possible sum, 31, fits in
            // smallint.
            migrationBuilder.Sql(
    @"UPDATE ""BusinessKit"".""TaskRecorders"" SET ""LicensedMode"" = (""Activated""::int + ""LightRecorderLicensed""::int * 2 + ""LightRecorderLicensed""::int * 4 + ""DarkRecorderLicensed""::int * 8 + ""IsDarkRecorder""::int * 16)"
            );

            // The drops must come after the update, because the update reads these columns.
            migrationBuilder.DropColumn(
                name: "Activated",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropColumn(
                name: "DarkRecorderLicensed",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropColumn(
                name: "IsDarkRecorder",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropColumn(
                name: "LightRecorderLicensed",
                schema: "BusinessKit",
                table: "TaskRecorders");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // LicensedMode is dropped before the flags are re-added, so its packed values are not
            // read back into them.
            migrationBuilder.DropColumn(
                name: "LicensedMode",
                schema: "BusinessKit",
                table: "TaskRecorders");

            // Every row starts at false in each restored flag column.
            migrationBuilder.AddColumn<bool>(
                name: "Activated",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "DarkRecorderLicensed",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsDarkRecorder",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "LightRecorderLicensed",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }
    }
}
