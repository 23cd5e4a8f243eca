/*
 * Replaces the stored mail-settings row in the BusinessKit Settings table with a new JSON
 * description of SMTP options, and on rollback swaps it back to an older, shorter description.
 * Both directions delete by the MailSetting key first and then insert one freshly built row, so
 * each leaves a single row for that key.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Domain.Core.Settings.Enums;
using System.Text.Json;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240325080814_UpdateMailSettings")]
    public partial class UpdateMailSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Removes every existing row for the key so the insert below does not add a second row
            // alongside it.
            migrationBuilder.Sql($@"    DELETE FROM ""BusinessKit"".""Settings"" s
    WHERE s.""Key"" = {(int)SettingsKey.MailSetting}");

            // Each option carries its UI type, a default value, a title and a description, and all
            // values are strings, so the port default is the text "25" and its lower bound is "0".
            var settings = new
            {
                title = "Настройки почты (SMTP)",
                settings = new
                {
                    Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                    server = new { type = "string", value = "smtp.example.com", title = "Адрес SMTP почтового сервера", description = "" },
                    port = new { type = "number", min = "0", value = "25", title = "Порт SMTP почтового сервера", description = "" },
                    login = new { type = "string", value = "", title = "Логин отправителя", description = "" },
                    password = new { type = "password", value = "", title = "Пароль отправителя", description = "" },
                    from = new { type = "email", value = "", title = "Адрес отправителя", description = "" },
                    fromName = new { type = "string", value = "", title = "Имя отправителя", description = "" },
                    useSsl = new { type = "bool", value = "false", title = "Использовать SSL", description = "" },
                    useTls = new { type = "bool", value = "false", title = "Использовать TLS", description = "" },
                }
            };

            // With default serializer options, property names keep their declared casing, so
            // "Enabled" stays capitalized while "server" and "port" stay lowercase.
            var value = JsonSerializer.Serialize(settings);

            // A new Guid is generated on every run, so the row Id differs each time the migration
            // is applied.
            var sqlScript = $@"    INSERT INTO ""BusinessKit"".""Settings"" (""Id"", ""Value"", ""Key"")
    VALUES ('{Guid.NewGuid()}', '{value}', {(int)SettingsKey.MailSetting} )";

            migrationBuilder.Sql(sqlScript);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Same delete as Up, so the rollback also replaces the row rather than adding to it.
            migrationBuilder.Sql($@"    DELETE FROM ""BusinessKit"".""Settings"" s
    WHERE s.""Key"" = {(int)SettingsKey.MailSetting}");

            // The earlier shape has four options, and each has isOptional, isMulti and
            // isRemoteSource flags instead of a description.
            var settings = new
            {
                title = "Настройки почты",
                settings = new
                {
                    Server = new { type = "string", isOptional = "true", value = "", title = "Сервер", isMulti = "false", isRemoteSource = "false" },
                    Port = new { type = "number", isOptional = "true", value = "", title = "Порт", isMulti = "false", isRemoteSource = "false" },
                    LoginMail = new { type = "string", isOptional = "true", value = "", title = "Логин", isMulti = "false", isRemoteSource = "false" },
                    PasswordMail = new { type = "password", isOptional = "true", value = "", title = "Пароль", isMulti = "false", isRemoteSource = "false" },
                }
            };

            var value = JsonSerializer.Serialize(settings);

            // The key value is the same enum cast as in Up.
            migrationBuilder.Sql($@"    INSERT INTO ""BusinessKit"".""Settings"" (""Id"", ""Value"", ""Key"")
    VALUES ('{Guid.NewGuid()}', '{value}', {(int)SettingsKey.MailSetting} )");
        }
    }
}
