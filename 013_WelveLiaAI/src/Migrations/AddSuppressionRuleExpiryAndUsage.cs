using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations;
[DbContext(typeof(WelveLia.AI.Persistence.AiDbContext))]
[Migration("20261201000000_AddSuppressionRuleExpiryAndUsage")]
public partial class AddSuppressionRuleExpiryAndUsage : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<DateTime>(name: "ExpiresAt", schema: "ai", table: "InsightSuppressionRules", type: "timestamp with time zone", nullable: true);
        migrationBuilder.AddColumn<int>(name: "TimesApplied", schema: "ai", table: "InsightSuppressionRules", type: "integer", nullable: false, defaultValue: 0);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "ExpiresAt", schema: "ai", table: "InsightSuppressionRules");
        migrationBuilder.DropColumn(name: "TimesApplied", schema: "ai", table: "InsightSuppressionRules");
    }
}
