#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
public partial class ChangeWorkingProgramsUnique : Microsoft.EntityFrameworkCore.Migrations.Migration {
}
