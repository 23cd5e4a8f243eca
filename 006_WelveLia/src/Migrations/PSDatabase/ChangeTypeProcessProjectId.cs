/*
 * Declares an Entity Framework Core migration bound to PSDatabaseContext whose Up and Down bodies
 * are both empty, so applying or reverting it runs no schema operations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231123090150_ChangeTypeProcessProjectId")]
    public partial class ChangeTypeProcessProjectId : Migration
    {
        /// <summary>
        /// Applying this migration issues no database commands, though EF Core still adds its
        /// identifier to the migrations history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
