/*
 * Holds the setting key and the before and after JSON values for an EF Core migration class.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <summary>
    /// Класс миграции, обновляющей настройки правил доступа.
    /// </summary>
    public partial class UpdateAccessSettings : Migration
    {
        /// <summary>
        /// Key of the setting entry these JSON values belong to.
        /// </summary>
        private const int SettingKey = 14;
        /// <summary>
        /// A title plus one bool setting, Enabled, with its value stored as the string "false".
        /// </summary>
        private const string OldValueJson = "{\"title\":\"Настройки правил безопасности\",\"settings\":{\"Enabled\":{\"type\":\"bool\",\"value\":\"false\",\"title\":\"Включить правила безопасности\"}}}";
        /// <summary>
        /// Same shape and Enabled value as the old JSON; only the two titles differ.
        /// </summary>
        private const string NewValueJson = "{\"title\":\"Настройки правил доступа\",\"settings\":{\"Enabled\":{\"type\":\"bool\",\"value\":\"false\",\"title\":\"Включить правила доступа\"}}}";
    }
}
