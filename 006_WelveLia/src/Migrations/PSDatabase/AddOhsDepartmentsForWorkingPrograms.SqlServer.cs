/*
 * Entity Framework Core migration that replaces a text column on Health with a many-to-many link
 * between working programs and their departments in the BusinessKit schema. Up drops the column,
 * then creates a join table keyed on both ids with cascading foreign keys. Down drops that join
 * table and the index IX_BusinessViews_HealthId, re-adds the column, and creates a
 * HealthBusinessViewDepartment join table in the default schema.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
public partial class AddOhsDepartmentsForWorkingPrograms : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards its stored values, and the Down step does not restore them.
        migrationBuilder.DropColumn(
            name: "BusinessProcessDepartments",
            table: "Health");

        // Each row pairs one department with one program, so a program can have many departments
        // and a department many programs.
        migrationBuilder.CreateTable(
            name: "WorkingProgramWorkingProgramDepartment",
            columns: table => new
            {
                DepartmentsId = table.Column<int>(type: "int", nullable: false),
                ProgramsId = table.Column<int>(type: "int", nullable: false)
            },
            constraints: table =>
            {
                // With the composite key, a pair such as department 3 with program 7 can be stored
                // only once.
                table.PrimaryKey("PK_WorkingProgramWorkingProgramDepartment", x => new
                {
                    x.DepartmentsId,
                    x.ProgramsId
                });
                // Deleting a department removes only its link rows; the programs stay.
                table.ForeignKey(
                    name: "FK_WorkingProgramWorkingProgramDepartment_WorkingProgramDepart~",
                    column: x => x.DepartmentsId,
                    principalTable: "WorkingProgramDepartments",
                    principalColumn: "Id",
                    principalSchema: "BusinessKit",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a program likewise removes only its link rows.
                table.ForeignKey(
                    name: "FK_WorkingProgramWorkingProgramDepartment_WorkingPrograms_Prog~",
                    column: x => x.ProgramsId,
                    principalTable: "WorkingPrograms",
                    principalColumn: "Id",
                    principalSchema: "BusinessKit",
                    onDelete: ReferentialAction.Cascade);
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "WorkingProgramWorkingProgramDepartment");

        migrationBuilder.DropIndex(
            name: "IX_BusinessViews_HealthId",
            table: "BusinessViews");

        // The column is nullable so existing Health rows can take it without a default; every
        // value is null after rollback.
        migrationBuilder.AddColumn<string>(
            name: "BusinessProcessDepartments",
            table: "Health",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.CreateTable(
            name: "HealthBusinessViewDepartment",
            columns: table => new
            {
                BusinessViewsId = table.Column<int>(type: "int", nullable: false),
                DepartmentsId = table.Column<int>(type: "int", nullable: false)
            },
            constraints: table =>
            {
                // A given business view and department pair can be stored only once.
                table.PrimaryKey("PK_HealthBusinessViewDepartment", x => new { x.BusinessViewsId, x.DepartmentsId });
                table.ForeignKey(
                    name: "FK_HealthBusinessViewDepartment_Departments_DepartmentsId",
                    column: x => x.DepartmentsId,
                    principalTable: "Departments",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_HealthBusinessViewDepartment_HealthBusinesses_BusinessViews~",
                    column: x => x.BusinessViewsId,
                    principalTable: "BusinessViews",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // The composite key leads with BusinessViewsId, so this separate index serves lookups by
        // department alone.
        migrationBuilder.CreateIndex(
            name: "IX_HealthBusinessViewDepartment_DepartmentsId",
            table: "HealthBusinessViewDepartment",
            column: "DepartmentsId");
    }
}
