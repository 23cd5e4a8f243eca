#pragma warning disable CA1716
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240522113056_AddTimelineLinkAndChangePaths")]
    public partial class AddTimelineLinkAndChangePaths : Migration
    {
    }
}
