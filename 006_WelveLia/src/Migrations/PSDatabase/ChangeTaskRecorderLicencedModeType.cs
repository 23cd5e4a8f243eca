/*
 * Widens the LicensedMode column of BusinessKit.TaskRecorders from smallint, mapped to byte, to
 * integer, mapped to int; Down restores the narrower type.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260709080435_ChangeTaskRecorderLicencedModeType")]
    public partial class ChangeTaskRecorderLicencedModeType : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing smallint value fits in integer, so rows convert without loss.
            migrationBuilder.AlterColumn<int>(
                name: "LicensedMode",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "integer",
                nullable: false,
                oldClrType: typeof(byte),
                oldType: "smallint");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Narrowing back to smallint makes the type change fail if any stored value is outside
            // the smallint range.
            migrationBuilder.AlterColumn<byte>(
                name: "LicensedMode",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "smallint",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer");
        }
    }
}
