#pragma warning disable CA1814

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20250515095420_E2EProcessIResourceInherit")]
    public partial class E2EProcessIResourceInherit : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
