/*
 * Extends the PostgreSQL schema behind PSDatabaseContext with two boolean flags,
 * BanChangeApprovers and BanChangeApproverDeputies, on each of four tables in the BusinessKit
 * schema: ApprovalTemplates, ApprovalStages, ApprovalStageRuns and ApprovalProcesses. Up adds the
 * eight columns and Down drops the same eight. Applying and then reverting leaves the tables as
 * they were, except that any values stored in these columns are lost on revert.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250911074928_AddApprovalBanApproversAndDeputies")]
    public partial class AddApprovalBanApproversAndDeputies : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // مراجع تایید قالب
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApproverDeputies",
                table: "ApprovalTemplates",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);

            // Non-nullable with a false default, so rows already in the table are filled with
            // false when the column is added instead of breaking the NOT NULL constraint.
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApprovers",
                table: "ApprovalTemplates",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);

            // مراجع تایید مرحله
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApproverDeputies",
                table: "ApprovalStages",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);

            // The same pair is repeated for each table, and each column is added on its own, so
            // the order of tables within Up creates no dependency.
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApprovers",
                table: "ApprovalStages",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);

            // مراجع تایید اجرای مرحله
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApproverDeputies",
                table: "ApprovalStageRuns",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);

            // Existing run rows also receive false, so no stage run created before this migration
            // starts with either ban set.
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApprovers",
                table: "ApprovalStageRuns",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);
            
            // مراجع تایید اجرای فرآیند تایید
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApproverDeputies",
                table: "ApprovalProcesses",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);
            
            // Last of the eight additions; ApprovalProcesses gets the same type, nullability and
            // default as the other three tables.
            migrationBuilder.AddColumn<bool>(
                name: "BanChangeApprovers",
                table: "ApprovalProcesses",
                type: "boolean",
                nullable: false,
                schema: "BusinessKit",
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored flag values, and running Up again restores the
            // column with false in every row.
            migrationBuilder.DropColumn(
                name: "BanChangeApproverDeputies",
                table: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "BanChangeApprovers",
                table: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "BanChangeApproverDeputies",
                table: "ApprovalStages",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "BanChangeApprovers",
                table: "ApprovalStages",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "BanChangeApproverDeputies",
                table: "ApprovalStageRuns",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "BanChangeApprovers",
                table: "ApprovalStageRuns",
                schema: "BusinessKit");

            // For this table the two columns are dropped in the opposite order to the others,
            // which does not change the result because none of the columns depend on each other.
            migrationBuilder.DropColumn(
                name: "BanChangeApprovers",
                table: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "BanChangeApproverDeputies",
                table: "ApprovalProcesses",
                schema: "BusinessKit");
        }
    }
}
