/*
 * Reverses which side holds the one-to-one link between the BusinessKit property templates and
 * their data-set link rows. Up adds a key column on the link table, fills it from the templates'
 * old key, deletes link rows no template pointed to, and then drops the old key. Down moves the
 * key back the same way. In both directions the backfill runs while the old and new columns both
 * exist, so the column drops come after the copy.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260814081334_MoveDataSetPropertyTemplateKeyToPropertyTemplate")]
    public partial class MoveDataSetPropertyTemplateKeyToPropertyTemplate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column starts nullable so that existing rows can take it before any values are
            // copied in.
            migrationBuilder.AddColumn<int>(
                name: "PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                type: "integer",
                nullable: true);

            // Copies the link the other way round. For example, if template 7 held
            // DataSetPropertyTemplateId 3, link row 3 gets PropertyTemplateId 7. The old unique
            // index allowed at most one template per link row, so each row gets at most one match.
            migrationBuilder.Sql("""
                UPDATE "BusinessKit"."DataSetPropertyTemplates" AS link
                SET "PropertyTemplateId" = template."Id"
                FROM "BusinessKit"."PropertyTemplates" AS template
                WHERE template."DataSetPropertyTemplateId" = link."Id";
                """);

            // Link rows that no template referenced are still null here and would make the NOT
            // NULL change below fail, so they are deleted.
            migrationBuilder.Sql("""
                DELETE FROM "BusinessKit"."DataSetPropertyTemplates"
                WHERE "PropertyTemplateId" IS NULL;
                """);

            migrationBuilder.AlterColumn<int>(
                name: "PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // The foreign key and index depend on the old column, so they are removed before the
            // column itself.
            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_DataSetPropertyTemplates_DataSetPropertyT~",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropIndex(
                name: "IX_PropertyTemplates_DataSetPropertyTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // This drop must follow the backfill above, because the UPDATE reads this column.
            migrationBuilder.DropColumn(
                name: "DataSetPropertyTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            // Uniqueness holds for the copied data because each template carried a single key
            // value, so no two link rows received the same template id.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "PropertyTemplateId",
                unique: true);

            // With Cascade, deleting a property template also deletes its link row.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetPropertyTemplates_PropertyTemplates_PropertyTemplate~",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Mirrors Up. Link rows deleted in Up are not brought back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetPropertyTemplates_PropertyTemplates_PropertyTemplate~",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");

            migrationBuilder.AddColumn<int>(
                name: "DataSetPropertyTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "integer",
                nullable: true);

            // Copies each link row's id back onto the template it names, while PropertyTemplateId
            // still exists to be read.
            migrationBuilder.Sql("""
                UPDATE "BusinessKit"."PropertyTemplates" AS template
                SET "DataSetPropertyTemplateId" = link."Id"
                FROM "BusinessKit"."DataSetPropertyTemplates" AS link
                WHERE link."PropertyTemplateId" = template."Id";
                """);

            migrationBuilder.DropIndex(
                name: "IX_DataSetPropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");

            migrationBuilder.DropColumn(
                name: "PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_DataSetPropertyTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "DataSetPropertyTemplateId",
                unique: true);

            // With SetNull, deleting a link row clears the template's column instead of deleting
            // the template.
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
