using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20240304100236_AddIsUrlToWorkingProgram")]
    public partial class AddIsUrlToWorkingProgram : Migration
    {
    }
}
