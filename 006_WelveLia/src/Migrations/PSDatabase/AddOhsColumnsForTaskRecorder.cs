/*
 * Reshapes two tables in the BusinessKit schema, with Up applying the change and Down undoing it.
 * In TaskRecorders and ClassifiedPrograms, existing Department and Position values are set aside
 * in columns ending in _Old, and fresh nullable text columns take the old names. TaskRecorders
 * also gains Employee and identifier columns, plus an integer status column. Up renames each old
 * column before adding its replacement. Down drops each replacement before restoring the old name,
 * so the two names never clash.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260506101703_AddOhsColumnsForTaskRecorder")]
    public partial class AddOhsColumnsForTaskRecorder : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The rename has to come before the AddColumn below, because the table cannot hold two
            // columns named Department at once. Existing values stay in Department_Old; the new
            // Department column starts out null on every row, and nothing is copied across.
            migrationBuilder.RenameColumn("Department", "TaskRecorders", "Department_Old", "BusinessKit");
            migrationBuilder.AddColumn<string>(
                name: "Department",
                table: "TaskRecorders",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DepartmentId",
                table: "TaskRecorders",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Employee",
                table: "TaskRecorders",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EmployeeId",
                table: "TaskRecorders",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            // This is the only non-nullable column added here. The defaultValue of 0 gives every
            // row already in the table a value when the column appears.
            migrationBuilder.AddColumn<int>(
                name: "LinkedToOhsStatus",
                table: "TaskRecorders",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);

            // Position gets the same treatment as Department: its values stay in Position_Old, and
            // the new Position column starts out null.
            migrationBuilder.RenameColumn("Position", "TaskRecorders", "Position_Old", "BusinessKit");
            migrationBuilder.AddColumn<string>(
                name: "Position",
                table: "TaskRecorders",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PositionId",
                table: "TaskRecorders",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            // ClassifiedPrograms: Department — same pattern
            migrationBuilder.RenameColumn("Department", "ClassifiedPrograms", "Department_Old", "BusinessKit");
            // ClassifiedPrograms only gets Department and DepartmentId, with no employee, position
            // or status columns.
            migrationBuilder.AddColumn<string>(
                name: "Department",
                table: "ClassifiedPrograms",
                type: "text",
                schema: "BusinessKit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DepartmentId",
                table: "ClassifiedPrograms",
                type: "text",
                schema: "BusinessKit",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These columns have no earlier counterpart, so dropping them discards whatever they
            // hold.
            migrationBuilder.DropColumn("DepartmentId", "TaskRecorders", "BusinessKit");
            migrationBuilder.DropColumn("Employee", "TaskRecorders", "BusinessKit");
            migrationBuilder.DropColumn("EmployeeId", "TaskRecorders", "BusinessKit");
            migrationBuilder.DropColumn("LinkedToOhsStatus", "TaskRecorders", "BusinessKit");
            migrationBuilder.DropColumn("PositionId", "TaskRecorders", "BusinessKit");
            migrationBuilder.DropColumn("DepartmentId", "ClassifiedPrograms", "BusinessKit");

            // The new column is dropped first so the rename back to Department does not collide
            // with it. Any values written to the new Department column are lost, and the _Old
            // values return.
            migrationBuilder.DropColumn("Department", "TaskRecorders", "BusinessKit");
            migrationBuilder.RenameColumn("Department_Old", "TaskRecorders", "Department", "BusinessKit");

            migrationBuilder.DropColumn("Position", "TaskRecorders", "BusinessKit");
            migrationBuilder.RenameColumn("Position_Old", "TaskRecorders", "Position", "BusinessKit");

            // This is the same drop-then-rename order, applied to ClassifiedPrograms.
            migrationBuilder.DropColumn("Department", "ClassifiedPrograms", "BusinessKit");
            migrationBuilder.RenameColumn("Department_Old", "ClassifiedPrograms", "Department", "BusinessKit");
        }
    }
}
