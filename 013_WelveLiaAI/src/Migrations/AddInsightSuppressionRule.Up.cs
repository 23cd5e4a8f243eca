using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260624000000_AddInsightSuppressionRule")]
    public partial class AddInsightSuppressionRule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "InsightSuppressionRules",
                schema: "ai",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    FindingKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Category = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    RelatedEntityId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Action = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Reason = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InsightSuppressionRules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InsightSuppressionRules_BusinessProcesses_BusinessProcessId",
                        column: x => x.BusinessProcessId,
                        principalSchema: "ai",
                        principalTable: "BusinessProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_InsightSuppressionRules_BusinessProcessId_FindingKey",
                schema: "ai",
                table: "InsightSuppressionRules",
                columns: new[] { "BusinessProcessId", "FindingKey" });

            migrationBuilder.CreateIndex(
                name: "IX_InsightSuppressionRules_BusinessProcessId_Status",
                schema: "ai",
                table: "InsightSuppressionRules",
                columns: new[] { "BusinessProcessId", "Status" });


            migrationBuilder.AddColumn<Guid>(
                name: "SuppressedByRuleId",
                schema: "ai",
                table: "PigInsights",
                type: "uuid",
                nullable: true);
        }
    }
}
