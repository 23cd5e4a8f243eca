using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddAiAssistantModel : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_StorageFiles_AiSessionMessages_AiSessionMessageId",
                schema: "BusinessKit",
                table: "StorageFiles");

            migrationBuilder.DropTable(
                name: "AiSessionMessages",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AiSessions",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_StorageFiles_AiSessionMessageId",
                schema: "BusinessKit",
                table: "StorageFiles");

            migrationBuilder.DropColumn(
                name: "AiSessionMessageId",
                schema: "BusinessKit",
                table: "StorageFiles");
        }
    }
}
