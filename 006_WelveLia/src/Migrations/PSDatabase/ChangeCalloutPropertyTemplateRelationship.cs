/*
 * Moves the BusinessKit schema from a nullable CalloutId column on PropertyTemplates, which links
 * each template to at most one callout, to a join table that links callouts and property templates
 * many-to-many. Up removes the old key, index and column, then builds the join table. Down undoes
 * this in reverse order. Existing CalloutId values are not copied into the join table, and Down
 * does not copy join rows back.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20231025161721_ChangeCalloutPropertyTemplateRelationship")]
public partial class ChangeCalloutPropertyTemplateRelationship : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The foreign key is dropped first because its column is removed below, and the index is
        // dropped before the column for the same reason.
        migrationBuilder.DropForeignKey(
            name: "FK_PropertyTemplates_Callout_CalloutId",
            table: "PropertyTemplates",
            schema: "BusinessKit");

        migrationBuilder.DropIndex(
            name: "IX_PropertyTemplates_CalloutId",
            table: "PropertyTemplates",
            schema: "BusinessKit");

        migrationBuilder.DropColumn(
            name: "CalloutId",
            table: "PropertyTemplates",
            schema: "BusinessKit");

        migrationBuilder.CreateTable(
            name: "CalloutPropertyTemplate",
            schema: "BusinessKit",
            columns: table => new
            {
                CalloutsId = table.Column<Guid>(type: "uuid", nullable: false),
                PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                // The composite key allows each callout and template pair only once. Its rows are
                // ordered by CalloutsId first, so it serves lookups by callout but not by template
                // alone.
                table.PrimaryKey("PK_CalloutPropertyTemplate", x => new { x.CalloutsId, x.PropertyTemplatesId });
                // Cascade on both keys means deleting a callout or a property template removes
                // only its join rows, not the row on the other side.
                table.ForeignKey(
                    name: "FK_CalloutPropertyTemplate_Callout_CalloutsId",
                    column: x => x.CalloutsId,
                    principalSchema: "BusinessKit",
                    principalTable: "Callout",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_CalloutPropertyTemplate_PropertyTemplates_PropertyTemplatesId",
                    column: x => x.PropertyTemplatesId,
                    principalSchema: "BusinessKit",
                    principalTable: "PropertyTemplates",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This index covers lookups by template, since PropertyTemplatesId is the second column of
        // the composite key.
        migrationBuilder.CreateIndex(
            name: "IX_CalloutPropertyTemplate_PropertyTemplatesId",
            schema: "BusinessKit",
            table: "CalloutPropertyTemplate",
            column: "PropertyTemplatesId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "CalloutPropertyTemplate",
            schema: "BusinessKit");

        // The column is restored as nullable, so every existing template comes back with no
        // callout.
        migrationBuilder.AddColumn<Guid>(
            name: "CalloutId",
            schema: "BusinessKit",
            table: "PropertyTemplates",
            type: "uuid",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_PropertyTemplates_CalloutId",
            schema: "BusinessKit",
            table: "PropertyTemplates",
            column: "CalloutId");

        // No onDelete is given here, so the builder's default action applies instead of the
        // cascade the join table used.
        migrationBuilder.AddForeignKey(
            name: "FK_PropertyTemplates_Callout_CalloutId",
            schema: "BusinessKit",
            table: "PropertyTemplates",
            column: "CalloutId",
            principalSchema: "BusinessKit",
            principalTable: "Callout",
            principalColumn: "Id");
    }
}
