/*
 * EF Core migration for PSDatabaseContext that replaces the JSON stored in the Value column of the
 * BusinessKit.Settings row whose Key is 10. Down is empty, so rolling back leaves the new JSON in
 * place.
 */
#nullable disable

using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250822080205_UpdateEvvivioAssistantSettings")]
    public partial class UpdateEvvivioAssistantSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The whole JSON string overwrites the old one, so every entry must be written out in
            // full. Each entry under "settings" carries type, value and title, and booleans are
            // stored as quoted strings. The password-typed entry is marked optional and starts
            // with an empty value.
            migrationBuilder.UpdateData(
                table: "Settings",
                keyColumn: "Key",
                keyValue: 10,
                column: "Value",
                value: "{\"title\":\"Evvivio Ассистент\",\"settings\":{\"Enabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Включено\"},\"BeldaVioBindingSecret\":{\"type\":\"password\", \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Url к BeldaVio серверу\"}}}",
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
