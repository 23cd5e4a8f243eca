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
    }
}
