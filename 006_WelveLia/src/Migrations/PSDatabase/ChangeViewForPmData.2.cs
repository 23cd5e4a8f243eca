using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20240528134159_ChangeViewForPmData")]
    public partial class ChangeViewForPmData : Microsoft.EntityFrameworkCore.Migrations.Migration
    {

    }
}
