#pragma warning disable CS8981

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20240215060424_UpdatePropertyTemplae")]
    public partial class UpdatePropertyTemplae : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
