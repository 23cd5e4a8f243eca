#pragma warning disable CS9248, NPQL3 // Partial classes and properties

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations;

public partial class ApplyBusinessProcessConfigurations : Migration
{
    public ApplyBusinessProcessConfigurations()
    {
    }

    /// <summary>Carries no migration id, so EF Core never runs it; it changes nothing.</summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
}
