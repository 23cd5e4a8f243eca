/*
 * Rewrites the JSON Value of the Settings row with Key 21 in the BusinessKit schema for
 * PSDatabaseContext. Up stores a definition with three log groups: security, sessions and API
 * calls. Down stores the same definition with an EventsLog group added in front. Every group holds
 * an Enabled flag set to "false" and a storagePeriod of "90" with a minimum of "90". Both
 * directions replace the whole value, so any later edits to that row are overwritten.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System.Text.Json;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260716064348_RemoveEventLogFromAuditArchivingSettings")]
    public partial class RemoveEventLogFromAuditArchivingSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Anonymous-type property names become the JSON keys exactly as written. Their
            // declaration order sets the key order in the output. Flags and numbers are kept as
            // strings, so they serialize as "false" and "90", not as JSON literals.
            var auditJson = new
            {
                title = "Архивация журналов событий",
                settings = new
                {
                    SecurityLog = new { type = "group", title = "События Информационной Безопасности", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                    SessionsLog = new { type = "group", title = "События посещений", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                    ApiCallsLog = new { type = "group", title = "Запросы к API", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } }
                }
            };

            var newValue = JsonSerializer.Serialize(auditJson);

            // Only the Value column of the row whose Key equals 21 is updated; no other columns or
            // rows change.
            migrationBuilder.UpdateData(
                table: "Settings",
                keyColumn: "Key",
                keyValue: 21,
                column: "Value",
                value: newValue,
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // EventsLog comes first here, so the restored JSON lists it ahead of the three groups
            // that Up keeps.
            var auditJson = new
            {
                title = "Архивация журналов событий",
                settings = new
                {
                    EventsLog = new { type = "group", title = "События", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                    SecurityLog = new { type = "group", title = "События Информационной Безопасности", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                    SessionsLog = new { type = "group", title = "События посещений", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                    ApiCallsLog = new { type = "group", title = "Запросы к API", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } }
                }
            };

            // Serialized with the same default options as Up, so both directions store text in the
            // same escaped form.
            var oldValue = JsonSerializer.Serialize(auditJson);

            // Targets the same table, schema, key and column as Up, so Down exactly reverses that
            // update.
            migrationBuilder.UpdateData(
                table: "Settings",
                keyColumn: "Key",
                keyValue: 21,
                column: "Value",
                value: oldValue,
                schema: "BusinessKit");
        }
    }
}
