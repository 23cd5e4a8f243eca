using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.Telemetry
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "Telemetry");

            migrationBuilder.CreateTable(
                name: "ExternalApiMetrics",
                schema: "Telemetry",
                columns: table => new
                {
                    Endpoint = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpperBoundMs = table.Column<double>(type: "double precision", nullable: false),
                    LowerBoundMs = table.Column<double>(type: "double precision", nullable: false),
                    RequestsCount = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
                    ErrorsCount = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalApiMetrics", x => new { x.Endpoint, x.UpperBoundMs });
                });

            migrationBuilder.CreateTable(
                name: "LicenseEvents",
                schema: "Telemetry",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClientId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    UserHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    LicenseUid = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    LicenseType = table.Column<int>(type: "integer", nullable: false),
                    IsConcurrent = table.Column<bool>(type: "boolean", nullable: false),
                    Operation = table.Column<int>(type: "integer", nullable: false),
                    Method = table.Column<int>(type: "integer", nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseEvents", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MetricsQuarters",
                schema: "Telemetry",
                columns: table => new
                {
                    Year = table.Column<int>(type: "integer", nullable: false),
                    Quarter = table.Column<int>(type: "integer", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    EndedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    EndSnapshot = table.Column<string>(type: "jsonb", nullable: true),
                    StartSnapshot = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MetricsQuarters", x => new { x.Year, x.Quarter });
                });

            migrationBuilder.CreateTable(
                name: "Telemetry",
                schema: "Telemetry",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ActionName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Count = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "(0)"),
                    DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Telemetry", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TtvMilestones",
                schema: "Telemetry",
                columns: table => new
                {
                    EntityId = table.Column<Guid>(type: "uuid", nullable: false),
                    MilestoneType = table.Column<int>(type: "integer", nullable: false),
                    OccurredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TtvMilestones", x => new { x.EntityId, x.MilestoneType });
                });

            migrationBuilder.CreateTable(
                name: "UserActions",
                schema: "Telemetry",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClientId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    UserHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ActionName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    UpdatedOn = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Count = table.Column<decimal>(type: "numeric(20,0)", nullable: false, defaultValue: 0m)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserActions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UserUiSettings",
                schema: "Telemetry",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false),
                    Theme = table.Column<string>(type: "text", nullable: true),
                    Language = table.Column<string>(type: "text", nullable: true),
                    ShowGrid = table.Column<bool>(type: "boolean", nullable: false),
                    SnapToGrid = table.Column<bool>(type: "boolean", nullable: false),
                    Smartlines = table.Column<bool>(type: "boolean", nullable: false),
                    ShowProperties = table.Column<bool>(type: "boolean", nullable: false),
                    AutoSizeElements = table.Column<bool>(type: "boolean", nullable: false),
                    CanvasZoomOnMouseLeft = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserUiSettings", x => x.UserId);
                });

            migrationBuilder.CreateTable(
                name: "VersionLogs",
                schema: "Telemetry",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Version = table.Column<string>(type: "text", nullable: true),
                    DeployedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VersionLogs", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_LicenseEvents_ClientId_OccurredAt",
                schema: "Telemetry",
                table: "LicenseEvents",
                columns: new[] { "ClientId", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_Telemetry_ActionName",
                schema: "Telemetry",
                table: "Telemetry",
                column: "ActionName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserActions_ClientId_UserHash_ActionName",
                schema: "Telemetry",
                table: "UserActions",
                columns: new[] { "ClientId", "UserHash", "ActionName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserUiSettings_UserId",
                schema: "Telemetry",
                table: "UserUiSettings",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ExternalApiMetrics",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "LicenseEvents",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "MetricsQuarters",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "Telemetry",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "TtvMilestones",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "UserActions",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "UserUiSettings",
                schema: "Telemetry");

            migrationBuilder.DropTable(
                name: "VersionLogs",
                schema: "Telemetry");
        }
    }
}
