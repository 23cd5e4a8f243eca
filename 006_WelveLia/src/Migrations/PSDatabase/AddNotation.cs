/*
 * An Entity Framework Core migration for the PostgreSQL context that adds notation support to the
 * BusinessKit schema. It creates the Notations and NotationElements tables and two link tables
 * keyed by LevelSettingsId. It also gives Nodes and NodeTemplates a nullable reference to a
 * notation element, and gives NodeTemplates two activation flags. Up builds these in dependency
 * order and Down removes them in reverse, so each table exists before anything points at it and is
 * dropped only after nothing does.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230531075319_AddNotation")]
    public partial class AddNotation: Migration{
        /// <summary>
        /// Applies the schema change. Notations is created before LevelSettingNotation and
        /// NotationElements because both declare foreign keys to it. The foreign keys from Nodes
        /// and NodeTemplates are added last, once NotationElements exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both flags are non-nullable, so the default of false is what existing NodeTemplates
            // rows receive when the column is added. Without it, adding the column to a table that
            // already has rows would fail.
            migrationBuilder.AddColumn<bool>(
                name: "IsChildNodesActivated",
                table: "NodeTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsPropertiesActivated",
                table: "NodeTemplates",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            // The column is nullable and has no default, so existing templates and nodes start
            // with no notation element and need no backfill. Its foreign key is added at the end
            // of Up, after NotationElements is created.
            migrationBuilder.AddColumn<int>(
                name: "NotationElementId",
                table: "NodeTemplates",
                type: "integer",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "NotationElementId",
                table: "Nodes",
                type: "integer",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "Notations",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "LevelSettingNotation",
                schema: "BusinessKit",
                columns: table => new
                {
                    LevelSettingsId = table.Column<int>(type: "integer", nullable: false),
                    NotationsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each (LevelSettingsId, NotationsId) pair at most
                    // once. Because LevelSettingsId leads the key, lookups by level setting can
                    // use the primary key index. Lookups by NotationsId use the separate index
                    // created further down.
                    table.PrimaryKey("PK_LevelSettingNotation", x => new { x.LevelSettingsId, x.NotationsId });
                    // With Cascade, deleting a notation also deletes its link rows here.
                    table.ForeignKey(
                        name: "FK_LevelSettingNotation_Notations_NotationsId",
                        column: x => x.NotationsId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NotationElements",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true),
                    Type = table.Column<string>(type: "text", nullable: true),
                    SubType = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CanHaveChildren = table.Column<bool>(type: "boolean", nullable: false),
                    Rule = table.Column<string>(type: "text", nullable: true),
                    NotationId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationElements", x => x.Id);
                    // With NoAction, PostgreSQL rejects the deletion of a notation while any
                    // element still references it. An element whose NotationId is null belongs to
                    // no notation.
                    table.ForeignKey(
                        name: "FK_NotationElements_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            migrationBuilder.CreateTable(
                name: "LevelSettingNotationElement",
                schema: "BusinessKit",
                columns: table => new
                {
                    LevelSettingsId = table.Column<int>(type: "integer", nullable: false),
                    NotationElementsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // With Cascade, deleting a notation element deletes its rows in this link
                    // table.
                    table.ForeignKey(
                        name: "FK_LevelSettingNotationElement_NotationElements_NotationElementsId",
                        column: x => x.NotationElementsId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes are on the foreign key columns. They support joins from nodes, templates
            // and link rows to their targets, and the delete checks that PostgreSQL runs against
            // referencing rows.
            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplates_NotationElementId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "NotationElementId");

            migrationBuilder.CreateIndex(
                name: "IX_Nodes_NotationElementId",
                schema: "BusinessKit",
                table: "Nodes",
                column: "NotationElementId");

            migrationBuilder.CreateIndex(
                name: "IX_LevelSettingNotation_NotationsId",
                schema: "BusinessKit",
                table: "LevelSettingNotation",
                column: "NotationsId");

            migrationBuilder.CreateIndex(
                name: "IX_LevelSettingNotationElement_NotationElementsId",
                schema: "BusinessKit",
                table: "LevelSettingNotationElement",
                column: "NotationElementsId");

            migrationBuilder.CreateIndex(
                name: "IX_NotationElements_NotationId",
                schema: "BusinessKit",
                table: "NotationElements",
                column: "NotationId");

            // These constraints are added only now because NotationElements must already exist.
            // With NoAction, an element still referenced by a node or template cannot be deleted.
            // The reference must be cleared first.
            migrationBuilder.AddForeignKey(
                name: "FK_Nodes_NotationElements_NotationElementId",
                schema: "BusinessKit",
                table: "Nodes",
                column: "NotationElementId",
                principalSchema: "BusinessKit",
                principalTable: "NotationElements",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_NodeTemplates_NotationElements_NotationElementId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "NotationElementId",
                principalSchema: "BusinessKit",
                principalTable: "NotationElements",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <summary>
        /// Reverts Up in reverse dependency order, ending with the tables in the state they had
        /// before the migration. Values stored in the dropped tables and columns are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraints from Nodes and NodeTemplates are dropped first. While they exist,
            // PostgreSQL would refuse to drop the NotationElements table they reference.
            migrationBuilder.DropForeignKey(
                name: "FK_Nodes_NotationElements_NotationElementId",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropForeignKey(
                name: "FK_NodeTemplates_NotationElements_NotationElementId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            // The link tables go before NotationElements and Notations because they hold foreign
            // keys to those tables. NotationElements goes before Notations for the same reason.
            // Indexes on the dropped tables disappear with them, so only the indexes on Nodes and
            // NodeTemplates are dropped explicitly.
            migrationBuilder.DropTable(
                name: "LevelSettingNotation",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LevelSettingNotationElement",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationElements",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Notations",
                schema: "BusinessKit");

            // These indexes are dropped before their NotationElementId columns are removed, which
            // mirrors the order in which Up created them.
            migrationBuilder.DropIndex(
                name: "IX_NodeTemplates_NotationElementId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropIndex(
                name: "IX_Nodes_NotationElementId",
                schema: "BusinessKit",
                table: "Nodes");

            // Removing the two flags discards their stored values. Running Up again restores every
            // row to false, not to its previous value.
            migrationBuilder.DropColumn(
                name: "IsChildNodesActivated",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "IsPropertiesActivated",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "NotationElementId",
                schema: "BusinessKit",
                table: "NodeTemplates");

            migrationBuilder.DropColumn(
                name: "NotationElementId",
                schema: "BusinessKit",
                table: "Nodes");
        }
    }
}
