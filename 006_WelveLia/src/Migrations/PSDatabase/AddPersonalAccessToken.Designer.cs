using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContextAttribute(typeof(PSDatabaseContext))]
    [MigrationAttribute("20251118062031_AddPersonalAccessToken")]
    public partial class AddPersonalAccessToken : Migration
    {
    }
}
