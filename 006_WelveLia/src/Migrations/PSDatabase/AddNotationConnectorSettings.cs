/*
 * Moves the database schema forward and back for notation connector styling. Up adds underline and
 * strikethrough flags to existing connectors and creates a per-notation table of default connector
 * style settings linked to notations. Down removes the table and then the two columns, undoing Up
 * in reverse order.
 */
namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using WelveLia.Infrastructure.Persistence.Context;

    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240919081005_AddNotationConnectorSettings")]
    public partial class AddNotationConnectorSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of false, so rows already in Connectors receive false
            // instead of making the column addition fail.
            migrationBuilder.AddColumn<bool>(
                name: "FontStrikethrough",
                schema: "BusinessKit",
                table: "Connectors",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontUnderline",
                schema: "BusinessKit",
                table: "Connectors",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // All seven columns are non-nullable, so every settings row must supply a color, a
            // size and all four font flags.
            migrationBuilder.CreateTable(
                name: "NotationConnectorSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationId = table.Column<int>(type: "integer", nullable: false),
                    Color = table.Column<string>(type: "text", nullable: false),
                    FontSize = table.Column<int>(type: "integer", nullable: false),
                    FontBold = table.Column<bool>(type: "boolean", nullable: false),
                    FontItalic = table.Column<bool>(type: "boolean", nullable: false),
                    FontUnderline = table.Column<bool>(type: "boolean", nullable: false),
                    FontStrikethrough = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // NotationId serves as both the primary key and the foreign key, so each
                    // notation can have at most one settings row.
                    table.PrimaryKey("PK_NotationConnectorSettings", x => x.NotationId);
                    // Cascade delete removes a notation's settings row together with the notation,
                    // so no settings row is left pointing at a missing notation.
                    table.ForeignKey(
                        name: "FK_NotationConnectorSettings_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored settings row and every underline and
            // strikethrough value, because the table and columns are dropped rather than kept.
            migrationBuilder.DropTable(
                name: "NotationConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "FontStrikethrough",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "FontUnderline",
                schema: "BusinessKit",
                table: "Connectors");
        }
    }
}
