/*
 * Entity Framework Core migration for the PSDatabaseContext model that adds an index on the Text
 * column of the BusinessKit.Nodes table and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20240401083357_AddedIndexToNode")]
public partial class AddedIndexToNode : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No unique flag is passed, so the index is non-unique and duplicate Text values stay
        // allowed.
        migrationBuilder.CreateIndex(
            name: "IX_Nodes_Text",
            table: "Nodes",
            column: "Text",
            schema: "BusinessKit");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Uses the same name, table and schema as Up, so rolling back drops exactly the index Up
        // created.
        migrationBuilder.DropIndex(
            name: "IX_Nodes_Text",
            table: "Nodes",
            schema: "BusinessKit");
    }
}
