using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20261021212304_RemoveBusinessProcessArchive")]
    public partial class RemoveBusinessProcessArchive : Migration
    {
    }
}
