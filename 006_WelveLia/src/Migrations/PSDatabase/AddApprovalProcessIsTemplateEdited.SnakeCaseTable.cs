/*
 * Schema migration whose Up step adds a boolean IsTemplateEdited column to the
 * process_approval_processes table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddApprovalProcessIsTemplateEdited : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows receive the default of false when
            // the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsTemplateEdited",
                table: "process_approval_processes",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }
    }
}
