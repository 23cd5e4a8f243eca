/*
 * Entity Framework Core migration for PSDatabaseContext that adds one row to BusinessKit.Settings
 * holding a JSON settings tree for archiving four event logs, each group with an on/off flag and a
 * storage period in days. Down removes rows by the same Key value, 21.
 */
using System;
using System.Text.Json;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250827081852_AddAuditArchivingSetting")]
public partial class AddAuditArchivingSetting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Anonymous objects keep the nested group/settings shape in C#, and their property names
        // become the JSON keys exactly as written, so mixed casing such as Enabled and
        // storagePeriod stays as it is. All leaf values are strings ("false", "90"), not JSON
        // booleans or numbers, and each default storagePeriod equals its min of 90.
        var initialGroups = new
        {
            title = "Архивация журналов событий",
            settings = new
            {
                EventsLog = new
                {
                    type = "group",
                    title = "События",
                    settings = new
                    {
                        Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                        storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                    },
                },
                SecurityLog = new
                {
                    type = "group",
                    title = "События Информационной Безопасности",
                    settings = new
                    {
                        Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                        storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                    },
                },
                SessionsLog = new
                {
                    type = "group",
                    title = "События посещений",
                    settings = new
                    {
                        Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                        storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                    },
                },
                ApiCallsLog = new
                {
                    type = "group",
                    title = "Запросы к API",
                    settings = new
                    {
                        Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                        storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                    },
                },
            },
        };

        var initialGroupsJson = JsonSerializer.Serialize(initialGroups);

        // Guid.NewGuid runs when the migration is applied, so each database gets a different Id.
        // That is why Down cannot target the row by Id.
        migrationBuilder.InsertData(
            table: "Settings",
            columns: new[] { "Id",              "Key", "Value" },
            values: new object[] { Guid.NewGuid(), 21, initialGroupsJson },
            schema: "BusinessKit"
        );
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This matches on Key rather than Id, so it deletes every row whose Key is 21, not only
        // the one Up inserted.
        migrationBuilder.DeleteData(
            table: "Settings",
            keyColumn: "Key",
            keyValue: 21,
            schema: "BusinessKit"
        );
    }
}
