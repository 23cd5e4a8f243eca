/*
 * Entity Framework Core migration for the PSDatabaseContext that links each Callout row in the
 * BusinessKit schema to an optional Styling row. Up adds a uuid column, indexes it, then ties it
 * to Styling.Id with a foreign key. Down removes the same three objects in the reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable

#pragma warning disable CA1814
#pragma warning disable CA1861

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20251016102906_AddedStylingToCallouts")]
public partial class AddedStylingToCallouts : Migration
{
    /// <inheritdoc />

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing Callout rows stay valid with no styling and need no default value.
        migrationBuilder.AddColumn<System.Guid>(
                    name: "StylesId",
            table: "Callout",
            type: "uuid",
            nullable: true,
            schema: "BusinessKit");

        migrationBuilder.CreateIndex(
            name: "IX_Callout_StylesId",
            table: "Callout",
            column: "StylesId",
            schema: "BusinessKit");

        // NoAction on delete and update means the database rejects deleting or rekeying a Styling
        // row still referenced by a Callout, rather than cascading or nulling.
        migrationBuilder.AddForeignKey(
            name: "FK_Callout_Styling_StylesId",
            table: "Callout",
            column: "StylesId",
            schema: "BusinessKit",
            principalSchema: "BusinessKit",
            principalTable: "Styling",
            principalColumn: "Id",
            onDelete: ReferentialAction.NoAction,
            onUpdate: ReferentialAction.NoAction);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint goes first because it depends on the column.
        migrationBuilder.DropForeignKey(
            name: "FK_Callout_Styling_StylesId",
            table: "Callout",
            schema: "BusinessKit");

        migrationBuilder.DropIndex(
            name: "IX_Callout_StylesId",
            table: "Callout",
            schema: "BusinessKit");

        // Dropping the column discards every stored styling link, and a later Up cannot restore
        // them.
        migrationBuilder.DropColumn(
            name: "StylesId",
            table: "Callout",
            schema: "BusinessKit");

    }


}
