/*
 * An Entity Framework Core migration for PostgreSQL that changes the "BusinessKit" schema. Up
 * first rewrites AccessRuleResources rows whose AccessRuleResourceType is 'Catalogs' to
 * 'Directories'. It then drops IsPublic from E2EProcessProjects, adds columns to PropertyTemplates
 * and DataSets, and creates the DataSetTags, DataSetTemplates and DataSetTagRelationships tables
 * with their indexes and foreign keys. Down undoes this in reverse dependency order: it drops
 * foreign keys, then tables, then indexes and columns, and ends by restoring IsPublic and mapping
 * 'Directories' back to 'Catalogs'.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250604042044_DirectoriesToCatalogs")]
    public partial class DirectoriesToCatalogs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            #region Custom Code
            // Identifiers are double-quoted because PostgreSQL folds unquoted names to lower case
            // and these names are mixed case. Only exact 'Catalogs' values change: a row holding
            // 'Catalogs' becomes 'Directories', and every other value is left as it is.
            migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""AccessRuleResources"" 
    SET ""AccessRuleResourceType"" = 'Directories' 
    WHERE ""AccessRuleResourceType"" = 'Catalogs'");
            #endregion
            
            // Dropping the column discards its stored values. Down re-creates it but cannot bring
            // those values back.
            migrationBuilder.DropColumn(
                name: "IsPublic",
                table: "E2EProcessProjects",
                schema: "BusinessKit");

            // The column is nullable, so existing PropertyTemplates rows get NULL. The unique
            // index and the SetNull foreign key added later both depend on this.
            migrationBuilder.AddColumn<int>(
                name: "DataSetTemplateId",
                table: "PropertyTemplates",
                type: "integer",
                schema: "BusinessKit",
                nullable: true);

            // Because the column is non-nullable, PostgreSQL fills every existing DataSets row
            // with the defaultValue given here. No foreign key is placed on this column.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBy",
                table: "DataSets",
                type: "uuid",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // maxLength and the varchar(1000) store type agree, so values longer than 1000
            // characters are rejected by the database.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "DataSets",
                type: "character varying(1000)",
                schema: "BusinessKit",
                maxLength: 1000,
                nullable: true);

            // Existing DataSets rows receive false when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsTemplateTable",
                table: "DataSets",
                type: "boolean",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: false);

            // The column is nullable, so existing rows start with no type. It is indexed and
            // linked to Types.Id further down.
            migrationBuilder.AddColumn<int>(
                name: "PropertyTypeId",
                table: "DataSets",
                type: "integer",
                schema: "BusinessKit",
                nullable: true);

            // IdentityByDefaultColumn makes PostgreSQL generate Id unless an insert supplies one
            // explicitly. Name is nullable text.
            migrationBuilder.CreateTable(
                name: "DataSetTags",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key; the tenant-scoped uniqueness of Name is enforced by a
                    // separate index.
                    table.PrimaryKey("PK_DataSetTags", x => x.Id);
                });

            // Each row belongs to one DataSet through the required DataSetId. It can also point at
            // an optional DataSetFields row through AdditionalFieldId.
            migrationBuilder.CreateTable(
                name: "DataSetTemplates",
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
                    table.PrimaryKey("PK_DataSetTemplates", x => x.Id);
                    // No onDelete is given, so a DataSetFields row that is still referenced here
                    // cannot be deleted.
                    table.ForeignKey(
                        name: "FK_DataSetTemplates_DataSetFields_AdditionalFieldId",
                        column: x => x.AdditionalFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id");
                    // Restrict blocks deleting a DataSet while any template row still references
                    // it.
                    table.ForeignKey(
                        name: "FK_DataSetTemplates_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A link table between DataSets and DataSetTags. No primary key or unique constraint
            // is declared, so the database does not reject repeated (DataSetId, DataSetTagId)
            // pairs. DataSetId has no foreign key here.
            migrationBuilder.CreateTable(
                name: "DataSetTagRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetTagId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Cascade removes a tag's link rows when that tag is deleted.
                    table.ForeignKey(
                        name: "FK_DataSetTagRelationships_DataSetTags_DataSetTagId",
                        column: x => x.DataSetTagId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetTags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique, so one DataSetTemplate can be linked from at most one PropertyTemplate.
            // PostgreSQL treats NULLs as distinct, so many rows can have no template.
            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetTemplateId",
                unique: true);

            // This index supports the PropertyTypeId foreign key that is added afterwards.
            migrationBuilder.CreateIndex(
                name: "IX_DataSets_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTagRelationships_DataSetTagId",
                schema: "BusinessKit",
                table: "DataSetTagRelationships",
                column: "DataSetTagId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTags_TenantId",
                schema: "BusinessKit",
                table: "DataSetTags",
                column: "TenantId");

            // Tag names are unique per tenant: tenant A may have "x" once, and tenant B may also
            // have "x". Rows with a NULL Name do not collide.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetTags_TenantId_Name",
                schema: "BusinessKit",
                table: "DataSetTags",
                columns: ["TenantId", "Name"],
                unique: true);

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

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTemplates_TenantId",
                schema: "BusinessKit",
                table: "DataSetTemplates",
                column: "TenantId");

            // This is added after the column and its index exist. No onDelete is given, so a
            // referenced Types row cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId",
                principalSchema: "BusinessKit",
                principalTable: "Types",
                principalColumn: "Id");

            // SetNull clears PropertyTemplates.DataSetTemplateId when its template is deleted.
            // This works only because that column was added as nullable.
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

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These foreign keys are dropped first: DataSetTemplates cannot be dropped while
            // PropertyTemplates still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // DataSetTagRelationships goes before DataSetTags because its foreign key points at
            // DataSetTags.
            migrationBuilder.DropTable(
                name: "DataSetTagRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetTags",
                schema: "BusinessKit");

            // The index is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_DataSets_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "CreatedBy",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "Description",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "IsTemplateTable",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropColumn(
                name: "PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");
            
            #region Custom Code
            // The restored column gives every row false, whatever its value was before Up dropped
            // it.
            migrationBuilder.AddColumn<bool>(
                name: "IsPublic",
                table: "E2EProcessProjects",
                schema: "BusinessKit",
                type: "boolean",
                nullable: false,
                defaultValue: false);
            
            // This runs last, after the schema has been restored, and turns every 'Directories'
            // value into 'Catalogs'.
            migrationBuilder.Sql(@"    UPDATE ""BusinessKit"".""AccessRuleResources"" 
    SET ""AccessRuleResourceType"" = 'Catalogs' 
    WHERE ""AccessRuleResourceType"" = 'Directories'");
            #endregion
        }
    }
}
