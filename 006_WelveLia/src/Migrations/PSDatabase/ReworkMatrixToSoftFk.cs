/*
 * Switches four property-template id columns in the BusinessKit schema between database-enforced
 * foreign keys and unconstrained columns, and can switch them back. Up removes the constraints
 * first and then their supporting indexes. Down rebuilds the indexes first and then re-adds the
 * constraints with set-null deletes. Only constraints and indexes change in either direction, so
 * the stored id values are never touched.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <summary>
    /// Reworks the Matrix ↔ PropertyTemplate relationships to SOFT foreign keys:
    /// the database constraints and their indexes are dropped, so the id columns
    /// remain as plain references without enforced integrity.
    /// </summary>
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260902101427_ReworkMatrixToSoftFk")]
    public partial class ReworkMatrixToSoftFk : Migration
    {
        /// <summary>
        /// Drops three constraints on Matrices (cell, column and row template ids) and one on
        /// MatrixAdditionalProperties. After this runs, deleting a PropertyTemplates row no longer
        /// clears these columns, so they can keep ids that no longer exist.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Matrices_PropertyTemplates_CellPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices");

            migrationBuilder.DropForeignKey(
                name: "FK_Matrices_PropertyTemplates_ColumnPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices");

            migrationBuilder.DropForeignKey(
                name: "FK_Matrices_PropertyTemplates_RowPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices");

            // The name is cut to PostgreSQL's 63-character identifier limit and ends in "~": "FK_"
            // is 3 characters, the two table names and the separators bring it to 62, and "~"
            // makes 63. This text must match the constraint name stored in the database exactly,
            // or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_MatrixAdditionalProperties_PropertyTemplates_PropertyTempla~",
                schema: "BusinessKit",
                table: "MatrixAdditionalProperties");

            // The indexes are removed only after every constraint that covers the same columns.
            // Once they are gone, lookups or joins on these id columns have no index to use.
            migrationBuilder.DropIndex(
                name: "IX_MatrixAdditionalProperties_PropertyTemplateId",
                schema: "BusinessKit",
                table: "MatrixAdditionalProperties");

            migrationBuilder.DropIndex(
                name: "IX_Matrices_CellPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices");

            migrationBuilder.DropIndex(
                name: "IX_Matrices_ColumnPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices");

            migrationBuilder.DropIndex(
                name: "IX_Matrices_RowPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices");
        }

        /// <summary>
        /// Rebuilds exactly what Up removed, in reverse order: the four indexes first, then the
        /// four constraints. Each object keeps the name it had before.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_MatrixAdditionalProperties_PropertyTemplateId",
                schema: "BusinessKit",
                table: "MatrixAdditionalProperties",
                column: "PropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_Matrices_CellPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices",
                column: "CellPropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_Matrices_ColumnPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices",
                column: "ColumnPropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_Matrices_RowPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices",
                column: "RowPropertyTemplateId");

            // Each restored constraint sets its column to null when the referenced template is
            // deleted, so the columns must be nullable. PostgreSQL checks existing rows when a
            // constraint is added. Any id left behind by deletes while the keys were soft has no
            // matching PropertyTemplates.Id and makes this step fail.
            migrationBuilder.AddForeignKey(
                name: "FK_Matrices_PropertyTemplates_CellPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices",
                column: "CellPropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_Matrices_PropertyTemplates_ColumnPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices",
                column: "ColumnPropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_Matrices_PropertyTemplates_RowPropertyTemplateId",
                schema: "BusinessKit",
                table: "Matrices",
                column: "RowPropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // Reuses the same truncated 63-character name that Up dropped. Down then leaves the
            // constraint under the name a later Up or another migration will look for.
            migrationBuilder.AddForeignKey(
                name: "FK_MatrixAdditionalProperties_PropertyTemplates_PropertyTempla~",
                schema: "BusinessKit",
                table: "MatrixAdditionalProperties",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
