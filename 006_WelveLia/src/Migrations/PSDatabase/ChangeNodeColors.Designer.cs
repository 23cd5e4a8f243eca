#pragma warning disable 1591

namespace WelveLia.Migrations.PSDatabase
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20240506105103_ChangeNodeColors")]
    partial class ChangeNodeColors
    {
    }
}

#pragma warning restore 1591
