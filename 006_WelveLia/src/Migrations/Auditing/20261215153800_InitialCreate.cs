using System;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.Auditing
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "Auditing");

            migrationBuilder.CreateTable(
                name: "ApiAuditRecords",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    ActionTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: true),
                    OperationObject = table.Column<string>(type: "text", nullable: true),
                    OperationObjectId = table.Column<string>(type: "text", nullable: true),
                    OperationObjectParams = table.Column<string>(type: "text", nullable: true),
                    OperationResult = table.Column<string>(type: "text", nullable: true),
                    ResponseTime = table.Column<TimeSpan>(type: "interval", nullable: false),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiAuditRecords", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AuditArchives",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Path = table.Column<string>(type: "text", nullable: true),
                    DateStamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LogType = table.Column<string>(type: "text", nullable: true),
                    Hash = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditArchives", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AuditRecords",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    ActionTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExitTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Section = table.Column<string>(type: "text", nullable: true),
                    EntityId = table.Column<string>(type: "text", nullable: true),
                    EntityName = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditRecords", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AuditTrails",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    TableName = table.Column<string>(type: "text", nullable: false),
                    DateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    OldValues = table.Column<string>(type: "text", nullable: false),
                    NewValues = table.Column<string>(type: "text", nullable: false),
                    AffectedColumns = table.Column<string>(type: "text", nullable: false),
                    PrimaryKey = table.Column<string>(type: "text", nullable: false),
                    TransactionId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: false),
                    OperationResult = table.Column<string>(type: "text", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    OperationObjectName = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditTrails", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MigrationProgresses",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    MigrationName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    MigratedCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MigrationProgresses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SecurityAuditRecords",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    ActionTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ChangedParameters = table.Column<string>(type: "text", nullable: true),
                    HostAddress = table.Column<string>(type: "text", nullable: true),
                    HostName = table.Column<string>(type: "text", nullable: true),
                    ImportanceLevel = table.Column<int>(type: "integer", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: true),
                    OperationObject = table.Column<string>(type: "text", nullable: true),
                    OperationObjectAddress = table.Column<string>(type: "text", nullable: true),
                    OperationObjectName = table.Column<string>(type: "text", nullable: true),
                    OperationResult = table.Column<string>(type: "text", nullable: true),
                    OperationSubject = table.Column<string>(type: "text", nullable: true),
                    OperationSubjectAddress = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityAuditRecords", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SecurityRecords",
                schema: "Auditing",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: true),
                    Message = table.Column<string>(type: "text", nullable: true),
                    Severity = table.Column<string>(type: "text", nullable: false),
                    TimeStamp = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ActionResult = table.Column<string>(type: "text", nullable: false),
                    Resource = table.Column<string>(type: "text", nullable: true),
                    ResourceId = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: true),
                    SessionId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestId = table.Column<Guid>(type: "uuid", nullable: true),
                    IpAddress = table.Column<IPAddress>(type: "inet", nullable: true),
                    WebClient = table.Column<string>(type: "text", nullable: true),
                    CurrentValue = table.Column<JsonObject>(type: "jsonb", nullable: true),
                    PreviousValue = table.Column<JsonObject>(type: "jsonb", nullable: true),
                    AdditionalPayload = table.Column<JsonObject>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityRecords", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_MigrationProgresses_MigrationName",
                schema: "Auditing",
                table: "MigrationProgresses",
                column: "MigrationName");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRecords_Action",
                schema: "Auditing",
                table: "SecurityRecords",
                column: "Action");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRecords_RequestId_SessionId",
                schema: "Auditing",
                table: "SecurityRecords",
                columns: new[] { "RequestId", "SessionId" });

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRecords_Resource",
                schema: "Auditing",
                table: "SecurityRecords",
                column: "Resource");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRecords_TimeStamp",
                schema: "Auditing",
                table: "SecurityRecords",
                column: "TimeStamp");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRecords_UserName",
                schema: "Auditing",
                table: "SecurityRecords",
                column: "UserName");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ApiAuditRecords",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "AuditArchives",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "AuditRecords",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "AuditTrails",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "MigrationProgresses",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "SecurityAuditRecords",
                schema: "Auditing");

            migrationBuilder.DropTable(
                name: "SecurityRecords",
                schema: "Auditing");
        }
    }
}
