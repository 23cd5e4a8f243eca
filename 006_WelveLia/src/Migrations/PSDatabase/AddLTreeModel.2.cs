#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using WelveLia.Infrastructure.Persistence.Context;

    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250422205330_AddLTreeModel")]
    public partial class AddLTreeModel : Migration
    {
    }
}
