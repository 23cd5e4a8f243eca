#pragma warning disable 1591
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250117112742_AddDataSet")]
    public partial class AddDataSet : Migration
    {
    }
}
#pragma warning restore 1591
