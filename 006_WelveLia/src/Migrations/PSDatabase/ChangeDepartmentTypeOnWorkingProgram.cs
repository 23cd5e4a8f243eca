/*
 * Adds a required integer DepartmentType column to the CountryWorkingProgram and
 * CompanyWorkingProgram tables, and Down drops both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20240421112355_ChangeDepartmentTypeOnWorkingProgram")]
public partial class ChangeDepartmentTypeOnWorkingProgram : Migration
{
	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		// Because the column is not nullable, rows that already exist are filled with the default
		// 0.
		migrationBuilder.AddColumn<int>(
			name: "DepartmentType",
			table: "CountryWorkingProgram",
			type: "integer",
			nullable: false,
			defaultValue: 0);

		// Same column and default as above, on the second table.
		migrationBuilder.AddColumn<int>(
			name: "DepartmentType",
			table: "CompanyWorkingProgram",
			type: "integer",
			nullable: false,
			defaultValue: 0);
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder)
	{
		// Dropping discards stored values, so running Up again resets every row to 0.
		migrationBuilder.DropColumn(
			name: "DepartmentType",
			table: "CountryWorkingProgram");

		migrationBuilder.DropColumn(
			name: "DepartmentType",
			table: "CompanyWorkingProgram");
	}
}
