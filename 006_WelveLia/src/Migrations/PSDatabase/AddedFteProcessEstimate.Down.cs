/*
 * Undoes the AddedFteProcessEstimate migration by dropping its two tables from the BusinessKit
 * schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
	public partial class AddedFteProcessEstimate : Migration
	{
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Dropping a table discards every row in it, so rolling back this migration loses that
			// data.
			migrationBuilder.DropTable(
				name: "FTEProcessSystem",
				schema: "BusinessKit");

			migrationBuilder.DropTable(
				name: "FteProcessesEstimate",
				schema: "BusinessKit");
		}
	}
}
