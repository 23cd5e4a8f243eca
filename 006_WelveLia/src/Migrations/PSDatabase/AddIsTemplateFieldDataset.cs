/*
 * Entity Framework Core migration that adds a required boolean IsTemplateField column to the
 * BusinessKit.DataSetFields table on upgrade and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase {
	/// <inheritdoc />
	[DbContext(typeof(PSDatabaseContext))]
	[Migration("20250205095021_AddIsTemplateFieldDataset")]
	public partial class AddIsTemplateFieldDataset : Migration {
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder) {
			// The column is non-nullable, so the default of false is what existing rows receive
			// when it is added.
			migrationBuilder.AddColumn<bool>(
					name: "IsTemplateField",
					schema: "BusinessKit",
					table: "DataSetFields",
					type: "boolean",
					nullable: false,
					defaultValue: false);
		}

		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder) {
			// Dropping the column discards every stored flag, so a rollback loses which fields
			// were marked as templates.
			migrationBuilder.DropColumn(
					name: "IsTemplateField",
					schema: "BusinessKit",
					table: "DataSetFields");
		}
	}
}
