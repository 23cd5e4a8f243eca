/*
 * Entity Framework Core migration for the PSDatabaseContext that recolors road elements with raw
 * PostgreSQL UPDATE ... FROM joins. Up gives road notation-element styles the road accent fill and
 * makes road node styling transparent. Down reverts both changes in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250801123247_ChangeRoadsFillColor")]
    public partial class ChangeRoadsFillColor : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Joins each style row to its notation element through StylesId. There is no filter on
            // the current color, so every horizontalRoad or verticalRoad notation style is
            // overwritten.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""NotationElementStyles""
SET ""FillColor"" = 'var(--bg-accent-road-node)'
FROM ""BusinessKit"".""NotationElements""
WHERE ""BusinessKit"".""NotationElementStyles"".""Id"" = ""BusinessKit"".""NotationElements"".""StylesId""
  AND ""BusinessKit"".""NotationElements"".""Name"" IN ('horizontalRoad', 'verticalRoad');");

            // Node styling matches on Nodes.Type, not Name, and changes only rows still holding
            // the node accent, so other fill values stay as they are.
            migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""Styling""
    SET ""FillColor"" = 'transparent'
    FROM ""BusinessKit"".""Nodes""
    WHERE ""BusinessKit"".""Styling"".""Id"" = ""BusinessKit"".""Nodes"".""StylesId""
        AND ""BusinessKit"".""Nodes"".""Type"" IN ('horizontalRoad', 'verticalRoad')
	    AND ""BusinessKit"".""Styling"".""FillColor"" = 'var(--bg-accent-node)'");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only road node styling whose fill is currently 'transparent' goes back to the node
            // accent.
            migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""Styling""
    SET ""FillColor"" = 'var(--bg-accent-node)'
    FROM ""BusinessKit"".""Nodes""
    WHERE ""BusinessKit"".""Styling"".""Id"" = ""BusinessKit"".""Nodes"".""StylesId""
        AND ""BusinessKit"".""Nodes"".""Type"" IN ('horizontalRoad', 'verticalRoad')
	    AND ""BusinessKit"".""Styling"".""FillColor"" = 'transparent'");

            // Resets every road notation style to the node accent, whatever its current fill.
            migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""NotationElementStyles""
    SET ""FillColor"" = 'var(--bg-accent-node)'
    FROM ""BusinessKit"".""NotationElements""
    WHERE ""BusinessKit"".""NotationElementStyles"".""Id"" = ""BusinessKit"".""NotationElements"".""StylesId""
      AND ""BusinessKit"".""NotationElements"".""Name"" IN ('horizontalRoad', 'verticalRoad');");
        }
    }
}
