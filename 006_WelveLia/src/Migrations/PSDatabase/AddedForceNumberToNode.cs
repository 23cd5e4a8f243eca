/*
 * Entity Framework Core migration that adds a required boolean IsForceNumber column to the
 * BusinessKit.Nodes table in Up and drops it again in Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
	[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PSDatabaseContext))]
	[Migration("20240311114602_AddedForceNumberToNode")]
	public partial class AddedForceNumberToNode : Microsoft.EntityFrameworkCore.Migrations.Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The column is non-nullable, so the default of false fills it for rows that already
			// exist.
			migrationBuilder.AddColumn<bool>(
				name: "IsForceNumber",
				schema: "BusinessKit",
				table: "Nodes",
				type: "boolean",
				nullable: false,
				defaultValue: false);
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Dropping the column discards every stored IsForceNumber value, and reapplying Up
			// resets them all to false.
			migrationBuilder.DropColumn(
				name: "IsForceNumber",
				schema: "BusinessKit",
				table: "Nodes");
		}
	}
}
