using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250611044907_AddDataSetPropertyDeleteCascade")]
    public partial class AddDataSetPropertyDeleteCascade : Migration
    {
    }
}
