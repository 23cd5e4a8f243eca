/*
 * Schema migration for the PSDatabaseContext model that removes the TenantId column and its
 * single-column index from four tables in the BusinessKit schema. Up drops all four indexes first
 * and then the four columns. Down reverses this by re-adding the columns and then rebuilding the
 * indexes, so each half runs its steps in the opposite order of the other.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20260908111455_RemoveTenantIdFromMergedEntities")]
public partial class RemoveTenantIdFromMergedEntities : Migration
{
    /// <summary>
    /// Applies the removal, giving each table the same two steps: its index, then its column.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The indexes are dropped before any column, because each one is built on the TenantId
        // column that is removed further down.
        migrationBuilder.DropIndex(
            name: "IX_MatrixAdditionalProperties_TenantId",
            table: "MatrixAdditionalProperties",
            schema: "BusinessKit");

        migrationBuilder.DropIndex(
            name: "IX_Matrices_TenantId",
            table: "Matrices",
            schema: "BusinessKit");

        migrationBuilder.DropIndex(
            name: "IX_DataSetObjectSources_TenantId",
            table: "DataSetObjectSources",
            schema: "BusinessKit");

        migrationBuilder.DropIndex(
            name: "IX_DataSetObjectSourceNotationElements_TenantId",
            table: "DataSetObjectSourceNotationElements",
            schema: "BusinessKit");

        // Dropping the columns discards their stored values, so Down cannot bring back the per-row
        // tenant values.
        migrationBuilder.DropColumn(
            name: "TenantId",
            table: "MatrixAdditionalProperties",
            schema: "BusinessKit");

        migrationBuilder.DropColumn(
            name: "TenantId",
            table: "Matrices",
            schema: "BusinessKit");

        migrationBuilder.DropColumn(
            name: "TenantId",
            table: "DataSetObjectSources",
            schema: "BusinessKit");

        migrationBuilder.DropColumn(
            name: "TenantId",
            table: "DataSetObjectSourceNotationElements",
            schema: "BusinessKit");
    }

    /// <summary>
    /// Restores the earlier schema shape but not the data that Up discarded.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The column is added as non-nullable, so every existing row is filled with the given
        // default value rather than the tenant it held before Up ran.
        migrationBuilder.AddColumn<Guid>(
            name: "TenantId",
            table: "MatrixAdditionalProperties",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
            schema: "BusinessKit");

        migrationBuilder.AddColumn<Guid>(
            name: "TenantId",
            table: "Matrices",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
            schema: "BusinessKit");

        migrationBuilder.AddColumn<Guid>(
            name: "TenantId",
            table: "DataSetObjectSources",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
            schema: "BusinessKit");

        migrationBuilder.AddColumn<Guid>(
            name: "TenantId",
            table: "DataSetObjectSourceNotationElements",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
            schema: "BusinessKit");

        // Indexes are recreated only after all four columns exist again, since each is defined on
        // TenantId. They are plain, non-unique indexes with the same names that Up dropped.
        migrationBuilder.CreateIndex(
            name: "IX_MatrixAdditionalProperties_TenantId",
            table: "MatrixAdditionalProperties",
            column: "TenantId",
            schema: "BusinessKit");

        migrationBuilder.CreateIndex(
            name: "IX_Matrices_TenantId",
            table: "Matrices",
            column: "TenantId",
            schema: "BusinessKit");

        migrationBuilder.CreateIndex(
            name: "IX_DataSetObjectSources_TenantId",
            table: "DataSetObjectSources",
            column: "TenantId",
            schema: "BusinessKit");

        migrationBuilder.CreateIndex(
            name: "IX_DataSetObjectSourceNotationElements_TenantId",
            table: "DataSetObjectSourceNotationElements",
            column: "TenantId",
            schema: "BusinessKit");
    }
}
