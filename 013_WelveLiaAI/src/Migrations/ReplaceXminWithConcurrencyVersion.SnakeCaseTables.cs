/*
 * Moves each listed table from PostgreSQL's xmin system column to an explicit non-nullable bigint
 * concurrency_version column, and back again. Up and Down walk the same Tables array, so a table
 * added to it is converted in both directions. For each table the old column is dropped before the
 * new one is added.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Metadata;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260928075440_ReplaceXminWithConcurrencyVersion")]
    public partial class ReplaceXminWithConcurrencyVersion : Migration
    {
        /// <summary>
        /// Shared by Up and Down. The entries are the database's snake_case table names, and each
        /// one must have the column that the migration drops.
        /// </summary>
        private static readonly string[] Tables =
        {
            "alerts",
            "cases",
            "change_requests",
            "datasets",
            "document_chunks",
            "document_sources",
            "feature_usage_controls",
            "governance_prompts",
            "recommendations",
            "sod_policies",
            "model_activities",
            "dataset_quality_findings",
            "dataset_versions",
            "analysis_execution_records",
        };

        public ReplaceXminWithConcurrencyVersion()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
            {
                migrationBuilder.DropColumn(
                    name: "xmin",
                    table: table);

                // Rows that already exist start at version 0, because a non-nullable column needs
                // a value for them.
                migrationBuilder.AddColumn<long>(
                    name: "concurrency_version",
                    table: table,
                    type: "bigint",
                    nullable: false,
                    defaultValue: 0L);
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
            {
                migrationBuilder.DropColumn(
                    name: "concurrency_version",
                    table: table);

                // xid is PostgreSQL's 32-bit transaction-id type, which is why the column is a
                // uint. The annotation tells Npgsql it is a system column, not an ordinary one.
                migrationBuilder.AddColumn<uint>(
                    name: "xmin",
                    table: table,
                    type: "xid",
                    nullable: false)
                    .Annotation("Npgsql:SystemColumn", true);
            }
        }
    }
}
