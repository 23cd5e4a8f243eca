/*
 * Replaces the BusinessKit DataSetTemplates table with two new tables, DataSetProperties and
 * DataSetPropertyTemplates, and repoints PropertyTemplates at the second of them. The steps run in
 * a fixed order: the old foreign key goes first, then the old table, then the column and its index
 * are renamed and emptied, the new tables and indexes are built, and the new key is added last.
 * Any rows in DataSetTemplates are dropped with the table and are not copied into the new tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20250609113944_AddDataSetProperty")]
    public partial class AddDataSetProperty : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL refuses to drop a table that another table's foreign key still
            // references, so this key must be removed before the DropTable below.
            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropTable(
                name: "DataSetTemplates",
                schema: "BusinessKit");

            // The column is renamed rather than dropped. Its values pointed at the dropped
            // DataSetTemplates, not at the new, empty table, so they are cleared before the key at
            // the end is added.
            migrationBuilder.RenameColumn(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                newName: "DataSetPropertyTemplateId");

            // Adding the foreign key at the end checks every existing row, so a single leftover id
            // with no match in the new table would make the migration fail at that step.
            migrationBuilder.Sql(
                "UPDATE \"BusinessKit\".\"PropertyTemplates\" SET \"DataSetPropertyTemplateId\" = NULL WHERE \"DataSetPropertyTemplateId\" IS NOT NULL;");

            // Renaming keeps the existing index on the renamed column, so it is not rebuilt, and
            // its name now matches the new column name.
            migrationBuilder.RenameIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                newName: "IX_PropertyTemplates_DataSetPropertyTemplateId");

            // IdentityByDefault lets the database generate Id values while still accepting
            // explicit ones on insert. ValueMetadata is stored as nullable jsonb and mapped
            // through the given domain type.
            migrationBuilder.CreateTable(
                name: "DataSetProperties",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyId = table.Column<int>(type: "integer", nullable: false),
                    ValueMetadata = table.Column<WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSetProperty.DataSetPropertyValueMetadata>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetProperties", x => x.Id);
                    // With Restrict, a Property row cannot be deleted while any DataSetProperties
                    // row still points at it.
                    table.ForeignKey(
                        name: "FK_DataSetProperties_Property_PropertyId",
                        column: x => x.PropertyId,
                        principalSchema: "BusinessKit",
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "DataSetPropertyTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    AdditionalFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    UnlimitedOutputValues = table.Column<bool>(type: "boolean", nullable: false),
                    IsCascade = table.Column<bool>(type: "boolean", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetPropertyTemplates", x => x.Id);
                    // No onDelete is given here, so the builder's default of NoAction applies.
                    // AdditionalFieldId is nullable, so a template may have no field.
                    table.ForeignKey(
                        name: "FK_DataSetPropertyTemplates_DataSetFields_AdditionalFieldId",
                        column: x => x.AdditionalFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id");
                    // Restrict blocks deleting a DataSet that still has templates pointing at it.
                    table.ForeignKey(
                        name: "FK_DataSetPropertyTemplates_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes on the foreign-key and tenant columns back lookups by property, field, data
            // set and tenant.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetProperties_PropertyId",
                schema: "BusinessKit",
                table: "DataSetProperties",
                column: "PropertyId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetProperties_TenantId",
                schema: "BusinessKit",
                table: "DataSetProperties",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_AdditionalFieldId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "AdditionalFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_DataSetId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "DataSetId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_TenantId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "TenantId");

            // SetNull means that deleting a DataSetPropertyTemplate clears the column in the
            // PropertyTemplates rows that use it, and those rows are kept. The key name is cut to
            // 63 characters and ends in "~" to fit PostgreSQL's identifier limit: 3 + 18 + 25 + 17
            // = 63.
            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_DataSetPropertyTemplates_DataSetPropertyT~",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetPropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetPropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
