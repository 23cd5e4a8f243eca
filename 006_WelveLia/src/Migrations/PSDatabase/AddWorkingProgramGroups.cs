/*
 * Adds optional grouping of working programs to the BusinessKit schema of the PSDatabaseContext
 * database. Up adds a nullable GroupId column to WorkingPrograms, creates a WorkingProgramGroups
 * table with a uuid key and optional text name, indexes GroupId, and links it to that table by
 * foreign key. Down undoes these steps, removing the key before the table it points to.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260519143349_AddWorkingProgramGroups")]
    public partial class AddWorkingProgramGroups : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing rows get null and stay valid without belonging
            // to any group.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupId",
                table: "WorkingPrograms",
                type: "uuid",
                nullable: true,
                defaultValue: null,
                schema: "BusinessKit");

            // The table must exist before the foreign key below can reference it.
            migrationBuilder.CreateTable(
                name: "WorkingProgramGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkingProgramGroups", x => x.Id);
                },
                schema: "BusinessKit");

            // Indexes the foreign key column so lookups of programs by group need not scan the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_WorkingPrograms_GroupId",
                table: "WorkingPrograms",
                column: "GroupId",
                schema: "BusinessKit");

            migrationBuilder.AddForeignKey(
                name: "FK_WorkingPrograms_WorkingProgramGroups_GroupId",
                table: "WorkingPrograms",
                column: "GroupId",
                schema: "BusinessKit",
                principalSchema: "BusinessKit",
                principalTable: "WorkingProgramGroups",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because the constraint blocks dropping WorkingProgramGroups.
            migrationBuilder.DropForeignKey(
                name: "FK_WorkingPrograms_WorkingProgramGroups_GroupId",
                table: "WorkingPrograms",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "WorkingProgramGroups",
                schema: "BusinessKit");

            migrationBuilder.DropIndex(
                name: "IX_WorkingPrograms_GroupId",
                table: "WorkingPrograms",
                schema: "BusinessKit");

            // Removing the column discards every stored group assignment, so a later Up starts
            // with all programs ungrouped.
            migrationBuilder.DropColumn(
                name: "GroupId",
                table: "WorkingPrograms",
                schema: "BusinessKit");
        }
    }
}
