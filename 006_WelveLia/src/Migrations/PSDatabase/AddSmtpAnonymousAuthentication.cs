/*
 * An EF Core migration that overwrites the JSON held in the Value column of the
 * BusinessKit.Settings row whose Key is 13. Up serializes an anonymous object that describes the
 * SMTP mail settings, and Down serializes another. Each setting in it carries a type, a default
 * value, a display title and a description. Up adds a useAnonymousAuth flag and Down writes the
 * same structure without it. Both directions replace the whole column rather than merging into it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
using System.Text.Json;

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20250821105619_AddSmtpAnonymousAuthentication")]
public partial class AddSmtpAnonymousAuthentication : Migration
{
    /// <summary>
    /// Because the stored JSON is replaced wholesale, every field in the row reverts to these
    /// defaults after Up runs, including any server, login or password already saved.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every value is a string, including the bool flags and the port, so the JSON holds
        // "false" and "25" rather than false and 25. Member names serialize as written, so Enabled
        // keeps its capital and @from is written as "from".
        var smtpSetting = new
        {
            title = "Настройки почты (SMTP)",
            settings = new
            {
                Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                server = new { type = "string", value = "smtp.example.com", title = "Адрес SMTP почтового сервера", description = "" },
                port = new { type = "number", min = "0", value = "25", title = "Порт SMTP почтового сервера", description = "" },
                login = new { type = "string", value = "", title = "Логин отправителя", description = "" },
                password = new { type = "password", value = "", title = "Пароль отправителя", description = "" },
                @from = new { type = "email", value = "", title = "Адрес отправителя", description = "" },
                fromName = new { type = "string", value = "", title = "Имя отправителя", description = "" },
                useSsl = new { type = "bool", value = "false", title = "Использовать SSL", description = "" },
                useTls = new { type = "bool", value = "false", title = "Использовать TLS", description = "" },
                useAnonymousAuth = new { type = "bool", value = "false", title = "Использовать анонимную аутентификацию", description = "" },
            }
        };

        string value = JsonSerializer.Serialize(smtpSetting);

        // This targets only the row whose Key is 13.
        migrationBuilder.UpdateData(
            table: "Settings",
            keyColumn: "Key",
            keyValue: 13,
            column: "Value",
            value: value,
            schema: "BusinessKit");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This object is identical to the one in Up except that useAnonymousAuth is omitted, so
        // rolling back restores the previous shape, again with default values.
        var smtpSetting = new
        {
            title = "Настройки почты (SMTP)",
            settings = new
            {
                Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                server = new { type = "string", value = "smtp.example.com", title = "Адрес SMTP почтового сервера", description = "" },
                port = new { type = "number", min = "0", value = "25", title = "Порт SMTP почтового сервера", description = "" },
                login = new { type = "string", value = "", title = "Логин отправителя", description = "" },
                password = new { type = "password", value = "", title = "Пароль отправителя", description = "" },
                @from = new { type = "email", value = "", title = "Адрес отправителя", description = "" },
                fromName = new { type = "string", value = "", title = "Имя отправителя", description = "" },
                useSsl = new { type = "bool", value = "false", title = "Использовать SSL", description = "" },
                useTls = new { type = "bool", value = "false", title = "Использовать TLS", description = "" },
            }
        };

        string value = JsonSerializer.Serialize(smtpSetting);

        migrationBuilder.UpdateData(
            table: "Settings",
            keyColumn: "Key",
            keyValue: 13,
            column: "Value",
            value: value,
            schema: "BusinessKit");
    }
}
