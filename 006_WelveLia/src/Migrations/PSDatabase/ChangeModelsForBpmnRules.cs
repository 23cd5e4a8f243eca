/*
 * Reshapes the BusinessKit schema of PSDatabaseContext as an EF Core migration. Up drops the Rule
 * text column from NotationElements and adds a required IsRulesActive flag on Notations, nullable
 * integer-array Markers on NotationElements, Nodes and Connectors, and a nullable LineStyle text
 * column on Connectors. Down drops each added column and re-creates Rule, so the two methods must
 * stay mirror images.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240520105949_ChangeModelsForBpmnRules")]
    public partial class ChangeModelsForBpmnRules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping Rule discards any text already stored in it, and nothing in Down brings
            // that data back.
            migrationBuilder.DropColumn(
                name: "Rule",
                schema: "BusinessKit",
                table: "NotationElements");

            // Existing rows need a value for a non-nullable column, so every current notation
            // starts with IsRulesActive false.
            migrationBuilder.AddColumn<bool>(
                name: "IsRulesActive",
                schema: "BusinessKit",
                table: "Notations",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The column type integer[] is a PostgreSQL array type, and because the column is
            // nullable, existing rows hold null rather than an empty array.
            migrationBuilder.AddColumn<int[]>(
                name: "Markers",
                schema: "BusinessKit",
                table: "NotationElements",
                type: "integer[]",
                nullable: true);

            migrationBuilder.AddColumn<int[]>(
                name: "Markers",
                schema: "BusinessKit",
                table: "Nodes",
                type: "integer[]",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LineStyle",
                schema: "BusinessKit",
                table: "Connectors",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int[]>(
                name: "Markers",
                schema: "BusinessKit",
                table: "Connectors",
                type: "integer[]",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsRulesActive",
                schema: "BusinessKit",
                table: "Notations");

            migrationBuilder.DropColumn(
                name: "Markers",
                schema: "BusinessKit",
                table: "NotationElements");

            migrationBuilder.DropColumn(
                name: "Markers",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropColumn(
                name: "LineStyle",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "Markers",
                schema: "BusinessKit",
                table: "Connectors");

            // Rule comes back as nullable text with no default, so every existing row gets null
            // instead of its earlier value.
            migrationBuilder.AddColumn<string>(
                name: "Rule",
                schema: "BusinessKit",
                table: "NotationElements",
                type: "text",
                nullable: true);
        }
    }
}
