#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using WelveLia.Infrastructure.Persistence.Context;

    public partial class AddLTreeModel : Migration
    {
    }
}
