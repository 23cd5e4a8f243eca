using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231208093602_AddTokenLifetimeSetting")]
    public partial class AddTokenLifetimeSetting : Migration
    {
    }
}
