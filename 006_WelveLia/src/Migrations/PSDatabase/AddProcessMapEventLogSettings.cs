/*
 * Entity Framework Core migration that adds one settings row to the Settings table in the
 * BusinessKit schema, and deletes it on rollback.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231124072738_AddProcessMapEventLogSettings")]
    public partial class AddProcessMapEventLogSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is a new Guid on every run, so Down matches on Key instead. Value is JSON with a
            // title and one numeric setting, MapAuditLogsLifetime, set to 30 with a minimum of 1.
            migrationBuilder.InsertData("Settings",
                new[] { "Id", "Key", "Value" },
                new object[] { Guid.NewGuid(), 15,
                    "{\"title\":\"Настройки журналов событий карты процессов\",\"settings\":{\"MapAuditLogsLifetime\":{\"type\":\"number\",\"value\":\"30\", \"min\":\"1\",\"title\":\"Срок хранения событий карты процессов, дни\"}}}"
                }, "BusinessKit");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes every Settings row whose Key is 15.
            migrationBuilder.DeleteData("Settings", "Key", 15, "BusinessKit");
        }
    }
}
