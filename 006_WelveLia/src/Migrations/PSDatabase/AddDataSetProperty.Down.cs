/*
 * Reverts the data-set property schema change in the BusinessKit schema. It removes the
 * DataSetProperties and DataSetPropertyTemplates tables and brings back a DataSetTemplates table
 * that PropertyTemplates references again. The foreign key from PropertyTemplates is dropped
 * first, because its target table is dropped next. The PropertyTemplates column and index are
 * renamed rather than dropped. The recreated DataSetTemplates table starts empty, so none of the
 * dropped template rows come back.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddDataSetProperty : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name must match the key created by Up character for character, including its
            // shortened ending, or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_DataSetPropertyTemplates_DataSetPropertyT~",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropTable(
                name: "DataSetProperties",
                schema: "BusinessKit");

            // The rows in this table are lost; nothing copies them into the DataSetTemplates table
            // created below.
            migrationBuilder.DropTable(
                name: "DataSetPropertyTemplates",
                schema: "BusinessKit");

            // The rename keeps the existing values in the column. They point at no table,
            // so they are cleared before the key is added below.
            migrationBuilder.RenameColumn(
                name: "DataSetPropertyTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                newName: "DataSetTemplateId");

            // For example, a row holding 7 would make the final AddForeignKey fail, since
            // DataSetTemplates has no row with Id 7.
            migrationBuilder.Sql(
                "UPDATE \"BusinessKit\".\"PropertyTemplates\" SET \"DataSetTemplateId\" = NULL WHERE \"DataSetTemplateId\" IS NOT NULL;");

            // Renaming keeps the existing index and only matches its name to the renamed column.
            migrationBuilder.RenameIndex(
                name: "IX_PropertyTemplates_DataSetPropertyTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                newName: "IX_PropertyTemplates_DataSetTemplateId");

            // The identity-by-default strategy fills Id when an insert leaves it out, but still
            // accepts an explicit Id.
            migrationBuilder.CreateTable(
                name: "DataSetTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AdditionalFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsCascade = table.Column<bool>(type: "boolean", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    UnlimitedOutputValues = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetTemplates", x => x.Id);
                    // No onDelete is given, so the migration default of no action applies:
                    // deleting a DataSetFields row that a template still references fails.
                    table.ForeignKey(
                        name: "FK_DataSetTemplates_DataSetFields_AdditionalFieldId",
                        column: x => x.AdditionalFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id");
                    // Restrict blocks deleting a DataSets row while any template points at it.
                    table.ForeignKey(
                        name: "FK_DataSetTemplates_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTemplates_AdditionalFieldId",
                schema: "BusinessKit",
                table: "DataSetTemplates",
                column: "AdditionalFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTemplates_DataSetId",
                schema: "BusinessKit",
                table: "DataSetTemplates",
                column: "DataSetId");

            // TenantId gets an index but no foreign key, so its values are not checked against any
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetTemplates_TenantId",
                schema: "BusinessKit",
                table: "DataSetTemplates",
                column: "TenantId");

            // This runs only after the table exists and the column is cleared. SetNull means
            // deleting a template clears the link in PropertyTemplates instead of deleting those
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
