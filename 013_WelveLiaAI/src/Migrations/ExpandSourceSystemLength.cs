#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional.

namespace WelveLia.AI.Migrations
{
    using WelveLia.AI.Persistence;
    using WelveLia.Domain.Orchestration;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(AiDbContext))]
    [Migration("20261112103000_ExpandSourceSystemLength")]
    /// <inheritdoc />
    public partial class ExpandSourceSystemLength : Migration
    {
    }
}
