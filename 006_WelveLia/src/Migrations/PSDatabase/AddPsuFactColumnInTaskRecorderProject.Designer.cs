using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251016115913_AddPsuFactColumnInTaskRecorderProject")]
    public partial class AddPsuFactColumnInTaskRecorderProject : Migration
    {
    }
}
