#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20240502104613_AddAdditionalFieldsOnActivityDimensional")]
    public partial class AddAdditionalFieldsOnActivityDimensional : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
