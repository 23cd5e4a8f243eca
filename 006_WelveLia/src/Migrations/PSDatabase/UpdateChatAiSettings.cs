/*
 * Replaces the JSON stored in the Value column of the Settings row whose Key is 10, in the
 * BusinessKit schema, which describes the chat AI settings. Up swaps a single-provider layout for
 * one with separate switches and credentials for Chat GPT, Yandex GPT and GigaChat. Down writes
 * back the earlier single-provider layout.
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
    [Migration("20231027054854_UpdateChatAiSettings")]
    public partial class UpdateChatAiSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The whole Value string is overwritten, so any values already saved in this row go
            // back to these defaults. Every value, booleans included, is a quoted string.
            // Credential fields start empty and carry isOptional "true", so a provider can be left
            // unconfigured. In the GptModel select, ChatGpt3_5Turbo is the only one of the six
            // options with isSelected "true".
            migrationBuilder.UpdateData("Settings", "Key", 10,
                "Value", "{\"title\":\"Настройки чата с искусственным интеллектом\",\"settings\":{" +
				"\"Enabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Включено\"}," +
				"\"GptEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Chat GPT\"}," +
                "\"GptBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", " +
				"\"title\":\"Ключ для доступа к API Chat GPT\"}," +
				"\"GptModel\":{\"type\":\"select\",\"title\":\"Используемая модель Chat GPT\"," +
				"\"isMulti\":\"false\",\"options\":[" +
				"{\"value\":\"ChatGpt3_5Turbo\",\"title\":\"ChatGPT 3.5 Turbo\",\"isSelected\":\"true\"}," +
				"{\"value\":\"ChatGpt3_5Turbo0301\",\"title\":\"ChatGPT 3.5 Turbo 0301\",\"isSelected\":\"false\"}," +
				"{\"value\":\"Gpt_4\",\"title\":\"ChatGPT 4\",\"isSelected\":\"false\"}," +
				"{\"value\":\"Gpt_4_0314\",\"title\":\"ChatGPT 4 0314\",\"isSelected\":\"false\"}," +
				"{\"value\":\"Gpt_4_32k\",\"title\":\"ChatGPT 4 32k\",\"isSelected\":\"false\"}," +
				"{\"value\":\"Gpt_4_32k_0314\",\"title\":\"ChatGPT 4 32k 0314\",\"isSelected\":\"false\"}" +
				"]}," +
				"\"YaGptEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Yandex GPT\"}," +
				"\"YaGptBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", " +
				"\"title\":\"Ключ для доступа к API YaGPT\"}," +
				"\"GigaChatEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"GigaChat\"}," +
				"\"GigaChatLogin\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", " +
				"\"title\":\"Логин GigaChat\"}," +
				"\"GigaChatPassword\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", " +
				"\"title\":\"Пароль GigaChat\"}" +
				"}}",
				"BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback restores the old keys: BindingSecret without isOptional, and Version with
            // two options. Anything stored under the YaGpt, GigaChat or GptModel keys is dropped.
            migrationBuilder.UpdateData("Settings", "Key", 10, 
				"Value", 
				"{\"title\":\"Настройки ChatGPT\",\"settings\":{\"Enabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Включено\"},\"BindingSecret\":{\"type\":\"password\", \"value\":\"\", \"title\":\"Секретный ключ\"},\"Version\":{\"type\":\"select\",\"title\":\"Версия системы\",\"isMulti\":\"false\",\"options\":[{\"value\":\"ChatGpt3_5Turbo\",\"title\":\"ChatGPT 3.5 Turbo\",\"isSelected\":\"true\"},{\"value\":\"Gpt_4\",\"title\":\"ChatGPT 4\",\"isSelected\":\"false\"}]}}}", 
				"BusinessKit");
        }
    }
}
