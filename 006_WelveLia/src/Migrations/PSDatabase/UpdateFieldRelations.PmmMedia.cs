/*
 * Applies a schema and seed-data step to a PostgreSQL database. It creates the PmmMedia table,
 * rewrites the seeded ScreenLayout row with Id 1, adds four more ScreenLayout rows, and finally
 * puts a unique index on PmmMedia.Uid. The index has to come after the table it indexes, so that
 * call closes the method. PmmMedia and ScreenLayout share no keys here, so the middle two steps
 * only depend on ScreenLayout already existing.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class UpdateFieldRelations : Migration
    {
        /// <summary>
        /// Entity Framework Core runs these operations in the order they are called when the
        /// migration is applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id uses an identity-by-default column, so PostgreSQL fills it when an insert leaves
            // it out but still accepts an explicit value. Filename is the only nullable column;
            // every other column, including the audit fields at the end, needs a value on insert.
            migrationBuilder.CreateTable(
                name: "PmmMedia",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Uid = table.Column<Guid>(type: "uuid", nullable: false),
                    Filename = table.Column<string>(type: "text", nullable: true),
                    Extension = table.Column<string>(type: "text", nullable: false),
                    DomainMedia = table.Column<int>(type: "integer", nullable: false),
                    RelatedId = table.Column<string>(type: "text", nullable: false),
                    IsEncrypted = table.Column<bool>(type: "boolean", nullable: false),
                    IsDecrypted = table.Column<bool>(type: "boolean", nullable: false),
                    ConnUid = table.Column<Guid>(type: "uuid", nullable: false),
                    FileLength = table.Column<long>(type: "bigint", nullable: false),
                    Directory = table.Column<string>(type: "text", nullable: false),
                    LastIntegrity = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    Created = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the row key, while Uid gets its own uniqueness rule through the index
                    // created at the end of this method.
                    table.PrimaryKey("PK_PmmMedia", x => x.Id);
                });

            // Finds the ScreenLayout row whose Id is 1 and overwrites only the five listed
            // columns. Its other columns, such as Description and CustomLayout, keep their stored
            // values.
            migrationBuilder.UpdateData(
                table: "ScreenLayout",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "GuidId", "IsActive", "IsDefault", "LayoutField", "Name" },
                values: new object[] { new Guid("64f61622-058b-44f0-860a-f6909f77fd0f"), true, true, "<Field><ControlArea><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C></ControlArea></Field>", "Process Controls Manager" });

            // Supplies Ids 2 to 5 explicitly. Each new row has IsActive and IsDefault set to
            // false, so the row with Id 1, set just above, stays the only active default among
            // these seeded layouts.
            migrationBuilder.InsertData(
                table: "ScreenLayout",
                columns: new[] { "Id", "CustomLayout", "Description", "GuidId", "IsActive", "IsDefault", "LayoutField", "Name" },
                values: new object[,]
                {
                    { 2, "", "Two Level Field And Tabs", new Guid("d4ac2b02-a02e-49ec-9fb3-12741eb52481"), false, false, "<Field><ControlArea><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C><C></C></ControlArea></Field>", "Favorite Controls" },
                    { 3, "", "Field And Tabs", new Guid("66c3e03d-cf9a-4d72-909b-2801f297d32d"), false, false, "<Field><ControlArea><C></C><C></C><C></C><C></C>", "My Trial Controls" },
                    { 4, "", "Field And Toolbar", new Guid("9c047b90-f867-40d3-9086-0ea1b0c73d0e"), false, false, "<Field><ControlArea><C></C><C></C><C></C><C></C>", "My Most Used" },
                    { 5, "", "Main", new Guid("2c079bf1-d62b-4c98-959b-3b1400820bf2"), false, false, "<Field><ControlArea><C></C><C></C><C></C></ControlArea></Field>", "FRS 101" }
                });

            // With unique set to true, any later insert or update that repeats an existing Uid in
            // PmmMedia fails.
            migrationBuilder.CreateIndex(
                name: "IX_PmmMedia_Uid",
                table: "PmmMedia",
                column: "Uid",
                unique: true);
        }
    }
}
