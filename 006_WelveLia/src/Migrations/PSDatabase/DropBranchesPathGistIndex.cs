/*
 * Migration for the PSDatabaseContext that removes the GiST index on Path in the EventStore
 * schema's Branches table, and rebuilds it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;


namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260710125324_DropBranchesPathGistIndex")]
    public partial class DropBranchesPathGistIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Raw SQL with IF EXISTS lets the upgrade succeed when the index is already absent;
            // quoting keeps PostgreSQL's case-sensitive names.
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"EventStore\".\"IX_Branches_Path\";");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rebuilds a non-unique, unfiltered index; the Npgsql IndexMethod annotation makes it
            // GiST instead of the default B-tree.
            migrationBuilder.CreateIndex("IX_Branches_Path", "Branches", "Path", "EventStore", false, null, null)
            .Annotation("Npgsql:IndexMethod", "gist");
        }
    }
}
