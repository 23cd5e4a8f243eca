/*
 * Adds a required boolean archive flag to the task recorder projects table and turns soft-deleted
 * rows into archived ones; Down removes the column again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240415080945_AddProjectArchiveStatus")]
    public partial class AddProjectArchiveStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, the false default fills every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "IsArchived",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "boolean",
                nullable: false,
                defaultValue: false);
            // Runs after the column is added, so it can be set: each row with a DeletedOn value
            // becomes archived and gets its deletion fields cleared.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorderProjects"" SET ""IsArchived"" = true, ""DeletedOn"" = null, ""DeletedBy"" = null WHERE ""DeletedOn"" is not null;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
               name: "IsArchived",
               schema: "BusinessKit",
               table: "TaskRecorderProjects");
        }
    }
}
