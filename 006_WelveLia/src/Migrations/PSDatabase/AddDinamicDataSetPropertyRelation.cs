/*
 * Reshapes the BusinessKit schema of the database behind PSDatabaseContext. Up removes the
 * DataSetTemplate table and four nullable integer reference columns on DataSets,
 * OrganizationalStructure and PropertyTemplates, along with their indexes and foreign keys. Down
 * rebuilds that same structure. Both methods order their steps by dependency: constraints are
 * removed before the table and columns they touch, and in Down the columns and the principal table
 * exist before indexes and foreign keys are added. Values in the dropped columns and rows of
 * DataSetTemplate are not kept, so Down restores only the shape, with empty columns and an empty
 * table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250305123223_AddDinamicDataSetPropertyRelation")]
    public partial class AddDinamicDataSetPropertyRelation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because PostgreSQL refuses to drop DataSetTemplate while
            // constraints from DataSets and PropertyTemplates still reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets");

            // This constraint points at the Types table, which stays; only the referencing column
            // on DataSets is removed further down.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationalStructure_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // The table can be dropped at this point because both constraints that referenced it
            // were removed above.
            migrationBuilder.DropTable(
                name: "DataSetTemplate",
                schema: "BusinessKit");

            // Each named index is dropped explicitly before its column, keeping the removal
            // symmetric with the CreateIndex calls in Down.
            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationalStructure_PropertyTypeId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            migrationBuilder.DropIndex(
                name: "IX_DataSets_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets");

            migrationBuilder.DropIndex(
                name: "IX_DataSets_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");

            // Column drops come last, once no constraint or index depends on them; any template
            // ids stored here are discarded with the column.
            migrationBuilder.DropColumn(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "PropertyTypeId",
                schema: "BusinessKit",
                table: "OrganizationalStructure");

            migrationBuilder.DropColumn(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets");

            // After this step DataSets has no column linking it to Types or DataSetTemplate.
            migrationBuilder.DropColumn(
                name: "PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns are recreated as nullable integers, so they can be added to tables that
            // already hold rows without needing a default value.
            migrationBuilder.AddColumn<int>(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PropertyTypeId",
                schema: "BusinessKit",
                table: "OrganizationalStructure",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                type: "integer",
                nullable: true);

            // The recreated table has only its key column; IdentityByDefaultColumn lets PostgreSQL
            // assign Id values while still accepting explicitly supplied ones.
            migrationBuilder.CreateTable(
                name: "DataSetTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The primary key on Id is what the DataSetTemplate foreign keys added below
                    // reference as their principal column.
                    table.PrimaryKey("PK_DataSetTemplate", x => x.Id);
                });

            // Indexes are rebuilt only after their columns exist, one per foreign-key column,
            // matching the names removed in Up.
            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationalStructure_PropertyTypeId",
                schema: "BusinessKit",
                table: "OrganizationalStructure",
                column: "PropertyTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "DataSetTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId");

            // Foreign keys come last because each needs both its column and its principal table;
            // since every restored column is null, the constraints hold immediately when added.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "DataSetTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetTemplate",
                principalColumn: "Id");

            // This relation targets the Types table that Up left in place, so only the column,
            // index and constraint need restoring.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSets_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId",
                principalSchema: "BusinessKit",
                principalTable: "Types",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationalStructure_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "OrganizationalStructure",
                column: "PropertyTypeId",
                principalSchema: "BusinessKit",
                principalTable: "Types",
                principalColumn: "Id");

            // Links PropertyTemplates to the recreated DataSetTemplate, which starts empty because
            // rows removed by Up are not brought back.
            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_DataSetTemplate_DataSetTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "DataSetTemplate",
                principalColumn: "Id");
        }
    }
}
