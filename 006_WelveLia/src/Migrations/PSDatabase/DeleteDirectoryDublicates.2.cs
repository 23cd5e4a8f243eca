using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Shared;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240610092519_DeleteDirectoryDublicates")]
    public partial class DeleteDirectoryDublicates : Migration
    {
    }
}
