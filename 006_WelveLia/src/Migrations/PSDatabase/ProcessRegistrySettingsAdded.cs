/*
 * Adds one row to the BusinessKit Settings table when the migration is applied and removes it when
 * the migration is rolled back. The row's Value is a JSON settings group holding a bool Enabled
 * entry set to false and a BpTableColumns multi-select entry with remote options and an empty
 * options list.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250805053253_ProcessRegistrySettingsAdded")]
    public partial class ProcessRegistrySettingsAdded : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id comes from Guid.NewGuid() when Up runs, so it differs each time the migration is
            // applied. Key 20 is the stable identifier.
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 20, "{\"title\":\"Реестр бизнес-процессов\",\"settings\":{\"Enabled\":{\"type\":\"bool\",\"value\":\"false\",\"title\":\"Включено\"},\"BpTableColumns\":{\"type\":\"select\",\"title\":\"Принудительное отображение столбцов\",\"isMulti\":\"true\",\"isRemoteSource\":\"true\",\"options\":[]}}}"],
               schema: "BusinessKit");

        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Matches on Key rather than Id because the generated Id is not known here, so every
            // Settings row with Key 20 is removed.
            migrationBuilder.DeleteData(
               table: "Settings",
               keyColumn: "Key",
               keyValue: 20,
               schema: "BusinessKit");
        }
    }
}
