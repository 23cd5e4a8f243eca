/*
 * Adds a required boolean column f_JoinToAvgAll to five X_DataSetHeader_Query tables when the
 * migration is applied, and drops it from the same tables when the migration is rolled back. Up
 * and Down must stay mirrored: a table added to one list needs a matching call in the other, or a
 * rollback leaves a stray column or fails trying to drop one that was never added.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddDataSetFieldsRelationshipsManyToMany : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so defaultValue false is what gives existing rows a
            // value; without it, adding the column to a populated table would fail.
            migrationBuilder.AddColumn<bool>(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_1",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_2",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The Historical and OEE variants get the same column definition, so all five tables
            // carry this flag with the same type, nullability and default.
            migrationBuilder.AddColumn<bool>(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_2_Historical",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_2_OEE",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_Affiliation_Report",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any true values stored since Up ran; running Up again
            // sets every row back to false.
            migrationBuilder.DropColumn(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_1");

            migrationBuilder.DropColumn(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_2");

            migrationBuilder.DropColumn(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_2_Historical");

            migrationBuilder.DropColumn(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_5_2_OEE");

            migrationBuilder.DropColumn(
                name: "f_JoinToAvgAll",
                table: "X_DataSetHeader_Query_Affiliation_Report");
        }
    }
}
