using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(PSDatabaseContext))]
    [Migration("20250623091356_ChangeCatalogPermissionName")]
    public partial class ChangeCatalogPermissionName : Migration
    {
    }
}
