/*
 * Adds PostgreSQL check constraints in the BusinessKit schema so each matrix axis and each
 * additional property takes its value from a property template or a system property, never both.
 * Down drops the same four by name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20260827124645_AddMatrixConstraint")]
public partial class AddMatrixConstraint : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // num_nonnulls counts non-null arguments, so "= 1" requires exactly one of the two
        // columns: both null gives 0 and both set gives 2, and either row is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "CK_MatrixAdditionalProperty_Source",
            table: "MatrixAdditionalProperties",
            sql: "num_nonnulls(\"PropertyTemplateId\", \"SystemProperty\") = 1",
            schema: "BusinessKit");

        // Cell and column axes share this exactly-one rule, so every matrix must define both.
        migrationBuilder.AddCheckConstraint(
            name: "CK_Matrix_CellAxis",
            table: "Matrices",
            sql: "num_nonnulls(\"CellPropertyTemplateId\", \"CellSystemProperty\") = 1",
            schema: "BusinessKit");

        migrationBuilder.AddCheckConstraint(
            name: "CK_Matrix_ColumnAxis",
            table: "Matrices",
            sql: "num_nonnulls(\"ColumnPropertyTemplateId\", \"ColumnSystemProperty\") = 1",
            schema: "BusinessKit");

        // "<= 1" lets a matrix have no row axis, but still forbids setting both columns.
        migrationBuilder.AddCheckConstraint(
            name: "CK_Matrix_RowAxis",
            table: "Matrices",
            sql: "num_nonnulls(\"RowPropertyTemplateId\", \"RowSystemProperty\") <= 1",
            schema: "BusinessKit");
    }

    /// <summary>
    /// Names must match those used in Up, or the drop fails.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint(
            name: "CK_MatrixAdditionalProperty_Source",
            table: "MatrixAdditionalProperties",
            schema: "BusinessKit");

        migrationBuilder.DropCheckConstraint(
            name: "CK_Matrix_CellAxis",
            table: "Matrices",
            schema: "BusinessKit");

        migrationBuilder.DropCheckConstraint(
            name: "CK_Matrix_ColumnAxis",
            table: "Matrices",
            schema: "BusinessKit");

        migrationBuilder.DropCheckConstraint(
            name: "CK_Matrix_RowAxis",
            table: "Matrices",
            schema: "BusinessKit");
    }
}
