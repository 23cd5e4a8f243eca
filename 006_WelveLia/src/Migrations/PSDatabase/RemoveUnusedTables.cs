/*
 * An Entity Framework Core migration for PSDatabaseContext that, when applied, drops nine tables
 * from the BusinessKit schema with one DropTable call per table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase {

    /// <summary>
    /// 删除未使用的表
    /// </summary>
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230818051446_RemoveUnusedTables")]
    public partial class RemoveUnusedTables : Migration {
        /// <summary>
        /// Each DropTable call queues an operation on the builder, and EF Core runs the queued
        /// operations in the order they were added.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The schema is given explicitly on every call, so each drop targets BusinessKit
            // rather than the database's default schema.
            migrationBuilder.DropTable(
                name: "Departments",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Employees",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "InformationSystems",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "OrganizationalStructureRelations",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PositionsRelations",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TypicalRoleModels",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "EmployeePositions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TypicalRoleModelPositions",
                schema: "BusinessKit");

            // Positions is the last of the nine drops, after EmployeePositions and
            // TypicalRoleModelPositions.
            migrationBuilder.DropTable(
                name: "Positions",
                schema: "BusinessKit");
        }
    }
}
