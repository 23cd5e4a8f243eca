/*
 * Creates a link table in the BusinessKit schema that pairs level settings with notations, one row
 * per pair. Both id columns hold Guids stored as 36-character fixed-length text.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddNotation : Migration
    {
      protected override void Up(MigrationBuilder migrationBuilder)
      {

        // A Guid written in its hyphenated text form is 36 characters, so bpchar(36) holds each id
        // exactly.
        migrationBuilder.CreateTable(
          name: "LevelSettingNotation",
          columns: table => new
          {
            LevelSettingsId = table.Column<Guid>(type: "bpchar", maxLength: 36, nullable: false),
            NotationsId = table.Column<Guid>(type: "bpchar", maxLength: 36, nullable: false)
          },
          constraints: table =>
          {
            // The composite key lets a pair appear only once, so inserting the same level setting
            // and notation twice fails.
            table.PrimaryKey("PK_LevelSettingNotation", x => new { x.LevelSettingsId, x.NotationsId });
            // Deleting a level setting also deletes its link rows.
            table.ForeignKey(
            name: "FK_LevelSettingNotation_LevelSettings_LevelSettingsId",
            column: x => x.LevelSettingsId,
            principalSchema: "BusinessKit",
            principalTable: "LevelSettings",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
            // Deleting a notation also deletes its link rows, while the level settings stay.
            table.ForeignKey(
            name: "FK_LevelSettingNotation_Notations_NotationsId",
            column: x => x.NotationsId,
            principalSchema: "BusinessKit",
            principalTable: "Notations",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
          },
          schema: "BusinessKit");
      }
    }
}
