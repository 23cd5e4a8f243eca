/*
 * Adds a non-nullable uuid TenantId column to four tables in the BusinessKit schema
 * (OrganizationalStructure, DataSets, DataSetRelationships and DataSetFields), then gives each new
 * column its own single-column index. Up adds all four columns before building any index, because
 * each index refers to its column. Down undoes this in the reverse dependency order: it drops the
 * four indexes first, then the four columns.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250311065708_AddTenantToOrgStruct")]
    public partial class AddTenantToOrgStruct : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is declared nullable: false, so rows already in the table need a value
            // when the column is added. Every such row takes the defaultValue given here, and this
            // holds the same way for the other three tables below.
            migrationBuilder.AddColumn<Guid>(
                name: "TenantId",
                schema: "BusinessKit",
                table: "OrganizationalStructure",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // The DataSets, DataSetRelationships and DataSetFields columns repeat the same
            // definition, so all four tables end up with the same TenantId type and default.
            migrationBuilder.AddColumn<Guid>(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSets",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetFields",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Each index covers only TenantId, and none is declared unique. Many rows can
            // therefore share a tenant value, including the default that existing rows received
            // above.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationalStructure_TenantId",
                schema: "BusinessKit",
                table: "OrganizationalStructure",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_TenantId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_TenantId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_TenantId",
                schema: "BusinessKit",
                table: "DataSetFields",
                column: "TenantId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index names here must match the names used in CreateIndex exactly, or Down
            // cannot find the index to drop.
            migrationBuilder.DropIndex(
                name: "IX_OrganizationalStructure_TenantId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            migrationBuilder.DropIndex(
                name: "IX_DataSets_TenantId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropIndex(
                name: "IX_DataSetRelationships_TenantId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            migrationBuilder.DropIndex(
                name: "IX_DataSetFields_TenantId",
                schema: "BusinessKit",
                table: "DataSetFields");

            // The columns are dropped only after all their indexes are gone, because an index that
            // still refers to its column depends on it. Dropping a column discards the tenant
            // values stored in it.
            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetRelationships");

            // DataSetFields is the last table to lose its column, which leaves all four tables
            // without TenantId.
            migrationBuilder.DropColumn(
                name: "TenantId",
                schema: "BusinessKit",
                table: "DataSetFields");
        }
    }
}
