/*
 * Reshapes the ChatAis table in the BusinessKit schema for PSDatabaseContext and adds a
 * ChatAiMessages table that hangs off it. Up drops the Request and Response text columns and adds
 * Context and a non-null AiModelType. It then creates the child table with a cascading foreign key
 * and an index, and finally overwrites one Settings row with a new JSON value. Down drops the
 * child table and AiModelType, turns Context back into Response and re-adds Request. The migration
 * id in the attribute fixes where this runs in the ordered migration history.
 */
#pragma warning disable CA1814 // Предпочитать прямоугольные массивы многозначным

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240411075520_UpdateChatAiModels")]
    public partial class UpdateChatAiModels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards whatever request and response text the existing rows
            // held, and Up copies none of it into the new columns.
            migrationBuilder.DropColumn(
                name: "Request",
                schema: "BusinessKit",
                table: "ChatAis");

            migrationBuilder.DropColumn(
                name: "Response",
                schema: "BusinessKit",
                table: "ChatAis");

            // Context is nullable, so every existing row simply gets null here.
            migrationBuilder.AddColumn<string>(
                name: "Context",
                schema: "BusinessKit",
                table: "ChatAis",
                type: "text",
                nullable: true);

            // Existing rows need a value for this non-null column, so each one is filled with 0.
            migrationBuilder.AddColumn<int>(
                name: "AiModelType",
                schema: "BusinessKit",
                table: "ChatAis",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Each message row belongs to exactly one ChatAis row through the required
            // ChatAiDialogId. RequestId is optional and gets no foreign key here. ContextType,
            // RoleType and RateType have no database default, so every insert has to supply them.
            migrationBuilder.CreateTable(
                name: "ChatAiMessages",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Data = table.Column<string>(type: "text", nullable: true),
                    Context = table.Column<string>(type: "text", nullable: true),
                    ContextType = table.Column<int>(type: "integer", nullable: false),
                    RoleType = table.Column<int>(type: "integer", nullable: false),
                    RateType = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RequestId = table.Column<Guid>(type: "uuid", nullable: true),
                    ChatAiDialogId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatAiMessages", x => x.Id);
                    // Cascade delete means that removing a ChatAis row also removes all of its
                    // messages.
                    table.ForeignKey(
                        name: "FK_ChatAiMessages_ChatAis_ChatAiDialogId",
                        column: x => x.ChatAiDialogId,
                        principalSchema: "BusinessKit",
                        principalTable: "ChatAis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexing the foreign key column speeds up fetching a dialog's messages and the
            // cascade lookups done when a ChatAis row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ChatAiMessages_ChatAiDialogId",
                schema: "BusinessKit",
                table: "ChatAiMessages",
                column: "ChatAiDialogId");

            // Replaces the entire Value of the Settings row whose Key is 10 with a JSON document
            // describing a settings form. It holds an enabled flag, a default-model selector whose
            // option values are numeric strings, and per-provider toggles, secret fields and model
            // selectors, with every secret left empty. Any values stored earlier in this row,
            // including secrets already entered, are overwritten.
            migrationBuilder.UpdateData(
                schema: "BusinessKit",
                table: "Settings",
                keyColumn: "Key",
                keyValue: 10,
                column: "Value",
                value: "{\"title\":\"Evvivio Ассистент\",\"settings\":{\"Enabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Включено\"},\"ActiveModel\":{\"type\":\"select\",\"title\":\"Используемая модель по-умолчанию\",\"isMulti\":\"false\",\"options\":[{\"value\":\"15\",\"title\":\"BeldaVio\",\"isSelected\":\"true\"},{\"value\":\"14\",\"title\":\"GigaChat\",\"isSelected\":\"false\"},{\"value\":\"13\",\"title\":\"YaGPT\",\"isSelected\":\"false\"},{\"value\":\"10\",\"title\":\"ChatGPT\",\"isSelected\":\"false\"}]},\"BeldaVioEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Evvivio GPT\"},\"BeldaVioBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Url к Evvivio GPT серверу\"},\"GptEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"Chat GPT\"},\"GptBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Ключ для доступа к API Chat GPT\"},\"GptModel\":{\"type\":\"select\",\"title\":\"Используемая модель Chat GPT\",\"isMulti\":\"false\",\"options\":[{\"value\":\"ChatGpt3_5Turbo\",\"title\":\"ChatGPT 3.5 Turbo\",\"isSelected\":\"true\"},{\"value\":\"ChatGpt3_5Turbo0301\",\"title\":\"ChatGPT 3.5 Turbo 0301\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4\",\"title\":\"ChatGPT 4\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4_0314\",\"title\":\"ChatGPT 4 0314\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4_32k\",\"title\":\"ChatGPT 4 32k\",\"isSelected\":\"false\"},{\"value\":\"Gpt_4_32k_0314\",\"title\":\"ChatGPT 4 32k 0314\",\"isSelected\":\"false\"}]},\"YaGptEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"YaGPT\"},\"YaGptBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"OAuth-токен Яндекс.OAuth\"},\"YaGptModelId\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Идентификатор модели\"},\"GigaChatEnabled\":{\"type\":\"bool\", \"value\":\"false\", \"title\":\"GigaChat\"},\"GigaChatClientId\":{\"type\":\"string\", \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Идентификатор клиента\"},\"GigaChatBindingSecret\":{\"type\":\"password\",  \"isOptional\":\"true\", \"value\":\"\", \"title\":\"Ключ для доступа к API GigaChat\"}}}");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping ChatAiMessages removes every stored message together with the table.
            migrationBuilder.DropTable(
                name: "ChatAiMessages",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "AiModelType",
                schema: "BusinessKit",
                table: "ChatAis");

            // Renaming instead of dropping keeps the Context text, so after rollback it shows up
            // in the Response column.
            migrationBuilder.RenameColumn(
                name: "Context",
                schema: "BusinessKit",
                table: "ChatAis",
                newName: "Response");

            // Request comes back null in every row, because the text dropped in Up cannot be
            // recovered.
            migrationBuilder.AddColumn<string>(
                name: "Request",
                schema: "BusinessKit",
                table: "ChatAis",
                type: "text",
                nullable: true);
        }
    }
}
