/*
 * EF Core migration for PostgreSQL that moves working program departments out of a column on
 * WorkingPrograms and into their own table, linked to programs through a many-to-many join table.
 * Up keeps the old column under a new name, adds a creation timestamp, creates both tables and
 * indexes the join table by program. Up copies no data from the old column into the new tables.
 * Down undoes each step in reverse order.
 */
#pragma warning disable CA1861
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20260504065549_AddOhsDepartmentsForWorkingPrograms")]
    public partial class AddOhsDepartmentsForWorkingPrograms : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming rather than dropping keeps existing values under Departments_Old, and Down
            // renames the column back, so they survive a round trip.
            migrationBuilder.RenameColumn(
                name: "Departments",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                newName: "Departments_Old");

            // The now() default lets a non-null column be added to a table that already has rows:
            // each existing row gets the time the migration runs.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreationDate",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                type: "timestamp with time zone",
                nullable: false,
                defaultValueSql: "now()");

            migrationBuilder.CreateTable(
                name: "WorkingProgramDepartments",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Departments are keyed by a text Id rather than a generated integer.
                    table.PrimaryKey("PK_WorkingProgramDepartments", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WorkingProgramWorkingProgramDepartment",
                schema: "BusinessKit",
                columns: table => new
                {
                    DepartmentsId = table.Column<string>(type: "text", nullable: false),
                    ProgramsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each department–program pair only once.
                    table.PrimaryKey("PK_WorkingProgramWorkingProgramDepartment", x => new { x.DepartmentsId, x.ProgramsId });
                    // The trailing ~ marks a name cut to fit PostgreSQL's identifier length limit.
                    // Cascade means deleting a department or a program removes its link rows.
                    table.ForeignKey(
                        name: "FK_WorkingProgramWorkingProgramDepartment_WorkingProgramDepar~",
                        column: x => x.DepartmentsId,
                        principalSchema: "BusinessKit",
                        principalTable: "WorkingProgramDepartments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_WorkingProgramWorkingProgramDepartment_WorkingPrograms_Prog~",
                        column: x => x.ProgramsId,
                        principalSchema: "BusinessKit",
                        principalTable: "WorkingPrograms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The composite key leads with DepartmentsId, so lookups by program alone need this
            // separate index.
            migrationBuilder.CreateIndex(
                name: "IX_WorkingProgramWorkingProgramDepartment_ProgramsId",
                schema: "BusinessKit",
                table: "WorkingProgramWorkingProgramDepartment",
                column: "ProgramsId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The join table goes first because its foreign keys reference both tables dropped
            // after it.
            migrationBuilder.DropTable(
                name: "WorkingProgramWorkingProgramDepartment",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "WorkingProgramDepartments",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "CreationDate",
                schema: "BusinessKit",
                table: "WorkingPrograms");

            migrationBuilder.RenameColumn(
                name: "Departments_Old",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                newName: "Departments");
        }
    }
}
