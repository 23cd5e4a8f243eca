/*
 * An Entity Framework Core migration for PostgreSQL that links DynamicTable rows to TagGrpModel
 * rows. Up adds a JSON column to DynamicTable, then creates the DynamicTableTagModel link table
 * with its foreign keys and an index on each key column. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddDynamicTableTagModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing DynamicTable rows need no value; jsonb keeps the value as JSON
            // in PostgreSQL.
            migrationBuilder.AddColumn<string>(
                name: "TagGrpIdList",
                table: "DynamicTable",
                type: "jsonb",
                nullable: true);

            // Id is an identity column that PostgreSQL fills when no value is supplied.
            migrationBuilder.CreateTable(
                name: "DynamicTableTagModel",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TagGrpId = table.Column<int>(type: "integer", nullable: true),
                    DynaTableId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTableTagModel", x => x.Id);
                    // Cascade means deleting a DynamicTable row also deletes its link rows.
                    table.ForeignKey(
                        name: "FK_DynamicTableTagModel_DynamicTable_DynaTableId",
                        column: x => x.DynaTableId,
                        principalTable: "DynamicTable",
                        principalColumn: "DynaTableId",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so the database rejects deleting a TagGrpModel row
                    // that link rows still reference. TagGrpId is nullable, so a link row may have
                    // no tag group.
                    table.ForeignKey(
                        name: "FK_DynamicTableTagModel_TagGrpModel_TagGrpId",
                        column: x => x.TagGrpId,
                        principalTable: "TagGrpModel",
                        principalColumn: "TagGrpId");
                });

            // Indexes on both foreign key columns support joins and the checks these keys trigger
            // on delete.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTagModel_DynaTableId",
                table: "DynamicTableTagModel",
                column: "DynaTableId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTagModel_TagGrpId",
                table: "DynamicTableTagModel",
                column: "TagGrpId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and indexes and discards all link rows.
            migrationBuilder.DropTable(
                name: "DynamicTableTagModel");

            // Any stored TagGrpIdList values are lost.
            migrationBuilder.DropColumn(
                name: "TagGrpIdList",
                table: "DynamicTable");
        }
    }
}
