/*
 * Migration that adds a Settings row in the BusinessKit schema, with Key 19, describing a group
 * with one bool "Enabled" setting, on by default; Down removes it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250721102132_AddUxAnalysisSetting")]
    public partial class AddUxAnalysisSetting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Id is a new random Guid on each run, so the row can be found only by its Key.
            migrationBuilder.InsertData("Settings", ["Id", "Key", "Value"], [Guid.NewGuid(), 19,
                """
                {"title":"UX-анализ","settings":{"Enabled":{"type":"bool","value":"true","title":"Собирать данные об использовании функционала"}}}
                """
            ], "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by Key because the inserted Id is not known in advance; this removes every
            // row with Key 19.
            migrationBuilder.DeleteData("Settings", "Key", 19, "BusinessKit");
        }
    }
}
