using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations;
[DbContext(typeof(WelveLia.AI.Persistence.AiDbContext))]
[Migration("20261215000000_AddUserEmployeeLinkSourceAndEvidence")]
public partial class AddUserEmployeeLinkSourceAndEvidence : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>(name: "Source", schema: "ai", table: "EvvivioUserEmployeeLinks", type: "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<string>(name: "EvidenceHash", schema: "ai", table: "EvvivioUserEmployeeLinks", type: "character varying(64)", maxLength: 64, nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "Source", schema: "ai", table: "EvvivioUserEmployeeLinks");
        migrationBuilder.DropColumn(name: "EvidenceHash", schema: "ai", table: "EvvivioUserEmployeeLinks");
    }
}
