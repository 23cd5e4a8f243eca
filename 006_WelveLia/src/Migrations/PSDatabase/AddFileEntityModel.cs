/*
 * Moves the PostgreSQL database to a model with stored files, under Entity Framework Core. Up
 * creates a Storage schema and a FileEntities table, with FileData holding the raw bytes and a
 * FileEntityProperty table linking files to properties. It also renames and extends
 * PropertyTemplates and switches the editor for rows of the 'file' data type. Down undoes these
 * steps in reverse order, so that a table is dropped only after the tables referencing it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20230519062211_AddFileEntityModel")]
public partial class AddFileEntityModel : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The Storage schema has to exist before FileData can be created in it; EnsureSchema
        // creates it only when it is absent.
        migrationBuilder.EnsureSchema(name: "Storage");

        // A rename keeps the values already stored in the column, which dropping and re-adding it
        // would lose.
        migrationBuilder.RenameColumn(
            name: "Query",
            schema: "BusinessKit",
            table: "PropertyTemplates",
            newName: "Options");

        // Because the column is non-nullable, every existing template row is filled with false.
        migrationBuilder.AddColumn<bool>(
            name: "IsMulti",
            schema: "BusinessKit",
            table: "PropertyTemplates",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        migrationBuilder.CreateTable(
            name: "FileEntities",
            schema: "BusinessKit",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FileEntities", x => x.Id);
            });

        // FileData sits in the Storage schema but points at BusinessKit.FileEntities, so the
        // foreign key names the principal schema. Cascade means deleting a file entity also
        // deletes its data row.
        migrationBuilder.CreateTable(
            name: "FileData",
            schema: "Storage",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Data = table.Column<byte[]>(type: "bytea", nullable: true),
                FileEntityId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FileData", x => x.Id);
                table.ForeignKey(
                    name: "FK_FileData_FileEntities_FileEntityId",
                    column: x => x.FileEntityId,
                    principalSchema: "BusinessKit",
                    principalTable: "FileEntities",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "FileEntityProperty",
            schema: "BusinessKit",
            columns: table => new
            {
                FileEntitiesId = table.Column<Guid>(type: "uuid", nullable: false),
                PropertiesId = table.Column<int>(type: "integer", nullable: false)
            });

        // With this unique index, each FileEntity has at most one FileData row, so file and bytes
        // are one-to-one.
        migrationBuilder.CreateIndex(
            name: "IX_FileData_FileEntityId",
            schema: "Storage",
            table: "FileData",
            column: "FileEntityId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_FileEntityProperty_PropertiesId",
            schema: "BusinessKit",
            table: "FileEntityProperty",
            column: "PropertiesId");

        // Runs after the schema changes and touches only BaseTypes rows whose DataType is 'file',
        // setting their editor to Upload.
        migrationBuilder.Sql("UPDATE \"BusinessKit\".\"BaseTypes\" SET \"EditorType\" = 'Upload'::text WHERE \"DataType\" = 'file';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // FileData must go before FileEntities, since its foreign key depends on that table.
        migrationBuilder.DropTable(
            name: "FileEntityProperty",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "FileData",
            schema: "Storage");

        migrationBuilder.DropTable(
            name: "FileEntities",
            schema: "BusinessKit");

        migrationBuilder.DropColumn(
            name: "IsMulti",
            schema: "BusinessKit",
            table: "PropertyTemplates");

        // Renaming back restores the Query name without losing the stored values.
        migrationBuilder.RenameColumn(
            name: "Options",
            schema: "BusinessKit",
            table: "PropertyTemplates",
            newName: "Query");

        // Sets every 'file' row to dxTextBox, whatever editor it had before Up ran.
        migrationBuilder.Sql("UPDATE \"BusinessKit\".\"BaseTypes\" SET \"EditorType\" = 'dxTextBox'::text WHERE \"DataType\" = 'file';");
    }
}
