/*
 * Rewrites the JSON definition of the AI chat settings form stored in one settings row, as an
 * Entity Framework Core migration bound to PSDatabaseContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Migrations.PSDatabase;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231128130429_Update_GigaChat_Setting")]
    public partial class Update_GigaChat_Setting : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            
            // Only the Value column of the row whose Key is 10 in the BusinessKit schema changes.
            // The JSON has a top-level title and a settings map in which each entry carries a type
            // (bool, password or select), a default value written as a string, and a display
            // title. Secret entries are flagged optional, and the model select lists its options
            // with exactly one marked isSelected true.
            migrationBuilder.UpdateData(
                table: "Settings",
                keyColumn: "Key",
                keyValue: 10,
                column: "Value",
                value: "{\"title\":\"Настройки чата с искусственным интеллектом\",\"settings\":{\"Enabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Включено\"},\"GptEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Chat GPT\"},\"GptBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Ключ для доступа к API Chat GPT\"},\"GptModel\":{\"type\":\"select\",\"title\":\"Используемая модель Chat GPT\",\"isMulti\":\"false\",\"options\":[{\"value\":\"ChatGpt3_5Turbo\",\"title\":\"ChatGPT 3.5 Turbo\",\"isSelected\":\"true\"},{\"value\":\"ChatGpt3_5Turbo0301\",\"title\":\"ChatGPT 3.5 Turbo 0301\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4\",\"title\":\"ChatGPT 4\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4_0314\",\"title\":\"ChatGPT 4 0314\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4_32k\",\"title\":\"ChatGPT 4 32k\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4_32k_0314\",\"title\":\"ChatGPT 4 32k 0314\",\"isSelected\":\"false\"}]},\"YaGptEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Yandex GPT\"},\"YaGptBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Ключ для доступа к API YaGPT\"},\"GigaChatEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"GigaChat\"},\"GigaChatBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Ключ для доступа к API GigaChat\"}}}",
                schema: "BusinessKit"); 
        }

        /// <summary>
        /// This is left empty, so reverting the migration does not restore the earlier JSON. The
        /// row keeps whatever Up wrote.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
         
        }
    }
}
