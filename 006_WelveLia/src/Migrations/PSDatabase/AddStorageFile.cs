/*
 * Replaces the file link on ReportTemplates with a new StorageFiles table, a PropertyStorageFile
 * join table and its indexes, then seeds a Settings row. Up drops the old foreign key, index and
 * column, creates the new tables, and inserts a JSON-serialized storage-capacity setting through
 * raw PostgreSQL. Down reverses the schema changes in the opposite order but leaves the seeded
 * Settings row in place.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
[Migration("20250311084857_AddStorageFile")]
public partial class AddStorageFile : Microsoft.EntityFrameworkCore.Migrations.Migration
{

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The foreign key and index depend on FileEntityId, so they are removed before the column
        // itself. Any values held in that column are lost and are not carried into StorageFiles.
        migrationBuilder.DropForeignKey(
            name: "FK_ReportTemplates_FileEntities_FileEntityId",
            schema: "BusinessKit",
            table: "ReportTemplates");

        migrationBuilder.DropIndex(
            name: "IX_ReportTemplates_FileEntityId",
            schema: "BusinessKit",
            table: "ReportTemplates");

        migrationBuilder.DropColumn(
            name: "FileEntityId",
            schema: "BusinessKit",
            table: "ReportTemplates");

        // TenantId is required and indexed below, so lookups are scoped by tenant. DeleteDate and
        // DeleteUserId are nullable, leaving a row's deletion recorded without removing it.
        migrationBuilder.CreateTable(
            name: "StorageFiles",
            schema: "BusinessKit",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                Title = table.Column<string>(type: "text", nullable: false),
                Extension = table.Column<string>(type: "text", nullable: false),
                Alias = table.Column<string>(type: "text", nullable: true),
                Length = table.Column<long>(type: "bigint", nullable: false),
                CreateUserId = table.Column<string>(type: "text", nullable: false),
                DeleteDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                DeleteUserId = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table => { table.PrimaryKey("PK_StorageFiles", x => x.Id); });

        // The join pairs a Guid file id with an int property id; its keys and relations come from
        // ConfigurePropertyStorageFileConstraints.
        migrationBuilder.CreateTable(
            name: "PropertyStorageFile",
            schema: "BusinessKit",
            columns: table => new
            {
                StorageFilesId = table.Column<Guid>(type: "uuid", nullable: false),
                UsedPropertiesId = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: ConfigurePropertyStorageFileConstraints);

        // Only UsedPropertiesId gets an explicit index here.
        migrationBuilder.CreateIndex(
            name: "IX_PropertyStorageFile_UsedPropertiesId",
            schema: "BusinessKit",
            table: "PropertyStorageFile",
            column: "UsedPropertiesId");

        migrationBuilder.CreateIndex(
            name: "IX_StorageFiles_TenantId",
            schema: "BusinessKit",
            table: "StorageFiles",
            column: "TenantId");


        // The single Capacity entry is typed "number", but its value is stored as a string:
        // (long)5 * 1000 gives 5000, so Value is "5000".
        var settings = new WelveLia.SerializationTypes.Settings
        {
            Title = "Хранилище файлов",
            Setting = new Dictionary<string, WelveLia.SerializationTypes.Setting>
            {
                {
                    "Capacity",
                    new WelveLia.SerializationTypes.Setting()
                    {
                        Type = "number",
                        Title = "Размер хранилища, MiB",
                        Value = ((long)5 * 1000).ToString()
                    }
                },
            }
        };

        // The JsonSerializerOptions member shapes the JSON text that ends up in the Value column.
        var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonSerializerOptions);

        // The DO block checks for an existing Key '18' first, so rerunning the script adds no
        // second row. Doubling single quotes keeps the JSON inside one SQL string literal.
        migrationBuilder.Sql($"""

                              DO $$
                              BEGIN
                                  IF NOT EXISTS (SELECT 1 FROM "{WelveLia.Infrastructure.Persistence.Configuration.SchemaNames
                                  .BusinessKit}"."Settings" WHERE "Key" = '18') THEN
                                      INSERT INTO "{WelveLia.Infrastructure.Persistence.Configuration.SchemaNames.BusinessKit}"."Settings" ("Id", "Key", "Value")
                                      VALUES (
                                          gen_random_uuid(),
                                          '18',
                                          '{json.Replace("'", "''")}'
                                      );
                                  END IF;
                              END $$;
                              """);
    }

    /// <summary>
    /// Tables are dropped in the reverse order of their creation in Up.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "PropertyStorageFile",
            schema: "BusinessKit");

        migrationBuilder.DropTable(
            name: "StorageFiles",
            schema: "BusinessKit");

        // The column comes back as nullable with no data, so every existing ReportTemplates row
        // gets null rather than its former file link.
        migrationBuilder.AddColumn<Guid>(
            name: "FileEntityId",
            schema: "BusinessKit",
            table: "ReportTemplates",
            type: "uuid",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_ReportTemplates_FileEntityId",
            schema: "BusinessKit",
            table: "ReportTemplates",
            column: "FileEntityId");

        // The foreign key is added last, after the column and its index exist again, and points
        // back to FileEntities.Id.
        migrationBuilder.AddForeignKey(
            name: "FK_ReportTemplates_FileEntities_FileEntityId",
            schema: "BusinessKit",
            table: "ReportTemplates",
            column: "FileEntityId",
            principalSchema: "BusinessKit",
            principalTable: "FileEntities",
            principalColumn: "Id");
    }
}
