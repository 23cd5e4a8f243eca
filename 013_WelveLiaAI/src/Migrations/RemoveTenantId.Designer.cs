using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pgvector;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    [DbContext(typeof(AiDbContext))]
    [Migration("20260908091642_RemoveTenantId")]
    public partial class RemoveTenantId : Migration
    {
        /// <summary>
        /// ConsolidatePmAiEngineSchema creates the tables without TenantId, so there is nothing to drop.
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
