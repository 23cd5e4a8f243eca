/*
 * Entity Framework Core migration that rewrites one settings row's JSON Value through raw SQL. Up
 * stores NewValueJson and Down restores OldValueJson, both matching the row by SettingKey.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <summary>
    /// Обновляет название и JSON Value записи настроек с кодом 14.
    /// Переименование: "Правила безопасности" → "Правила доступа".
    /// </summary>
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250428104937_UpdateAccessSettings")]
    public partial class UpdateAccessSettings : Migration
    {



        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The double-quoted identifiers keep the exact case of BusinessKit and Settings. If no
            // row has this Key, the statement changes nothing and raises no error.
            migrationBuilder.Sql(
                $"UPDATE \"BusinessKit\".\"Settings\"\r\n" +
                $"SET \"Value\" = '{NewValueJson}'\r\n" +
                $"WHERE \"Key\" = {SettingKey};");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback overwrites whatever Value the row holds at that moment, not only the value
            // Up wrote.
            migrationBuilder.Sql(
                $"UPDATE \"BusinessKit\".\"Settings\"\r\n" +
                $"SET \"Value\" = '{OldValueJson}'\r\n" +
                $"WHERE \"Key\" = {SettingKey};");
        }
    }
}
