/*
 * EF Core migration that gives BusinessKit.QueryTemplate rows an optional link to a
 * BusinessKit.DynamicFields row, and removes that link again. Up adds a nullable uuid column,
 * indexes it, then adds the foreign key. Down undoes the same steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240904100011_AddPropertyQueryAdditionalField")]
    public partial class AddPropertyQueryAdditionalField : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing QueryTemplate rows stay valid without a value; null means no
            // additional field is linked.
            migrationBuilder.AddColumn<Guid>(
                name: "AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_QueryTemplate_AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate",
                column: "AdditionalFieldId");

            // References DynamicFields.Id, so every non-null AdditionalFieldId must match an
            // existing dynamic field.
            migrationBuilder.AddForeignKey(
                name: "FK_QueryTemplate_DynamicFields_AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate",
                column: "AdditionalFieldId",
                principalSchema: "BusinessKit",
                principalTable: "DynamicFields",
                principalColumn: "Id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up in the opposite order: first the constraint, then the index, and last
            // the column they are built on.
            migrationBuilder.DropForeignKey(
                name: "FK_QueryTemplate_DynamicFields_AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate");

            migrationBuilder.DropIndex(
                name: "IX_QueryTemplate_AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate");

            migrationBuilder.DropColumn(
                name: "AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate");
        }
    }
}
