#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260504065549_AddOhsDepartmentsForWorkingPrograms")]
    public partial class AddOhsDepartmentsForWorkingPrograms : Migration
    {
    }
}
