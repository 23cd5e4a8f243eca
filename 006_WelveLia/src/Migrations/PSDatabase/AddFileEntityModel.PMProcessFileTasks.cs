/*
 * Schema migration that gives process file tasks a version counter and adds a many-to-many link
 * table between file entities and properties. Down undoes both steps in the reverse order of Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddFileEntityModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of 0 is written into existing rows and
            // the column can be added to a table that already holds data.
            migrationBuilder.AddColumn<int>(
                name: "LastApplyVersion",
                table: "PMProcessFileTasks",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // No schema is given for this table, so it goes to the default schema, while both
            // tables it references live in BusinessKit.
            migrationBuilder.CreateTable(
                name: "FileEntityProperty",
                columns: table => new
                {
                    FileEntitiesId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertiesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each file-property pair appear only once, so a
                    // duplicate link is rejected.
                    table.PrimaryKey("PK_FileEntityProperty", x => new { x.FileEntitiesId, x.PropertiesId });
                    // With cascade, deleting a file entity also deletes its link rows.
                    table.ForeignKey(
                        name: "FK_FileEntityProperty_FileEntities_FileEntitiesId",
                        column: x => x.FileEntitiesId,
                        principalSchema: "BusinessKit",
                        principalTable: "FileEntities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a property likewise removes every link row that points to it.
                    table.ForeignKey(
                        name: "FK_FileEntityProperty_Property_PropertiesId",
                        column: x => x.PropertiesId,
                        principalSchema: "BusinessKit",
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key starts with FileEntitiesId, so lookups by property alone need this
            // separate index.
            migrationBuilder.CreateIndex(
                name: "IX_FileEntityProperty_PropertiesId",
                table: "FileEntityProperty",
                column: "PropertiesId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // All stored links are lost here.
            migrationBuilder.DropTable(
                name: "FileEntityProperty");

            // Any recorded version values are discarded with the column.
            migrationBuilder.DropColumn(
                name: "LastApplyVersion",
                table: "PMProcessFileTasks");
        }
    }
}
