#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20250317155503_ChangeWorkingProgramsUnique")]
public partial class ChangeWorkingProgramsUnique : Microsoft.EntityFrameworkCore.Migrations.Migration {
}
