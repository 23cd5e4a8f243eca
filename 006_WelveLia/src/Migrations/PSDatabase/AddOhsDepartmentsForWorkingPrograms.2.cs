using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260504065549_AddOhsDepartmentsForWorkingPrograms")]
    public partial class AddOhsDepartmentsForWorkingPrograms : Migration
    {
    }
}
