#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddPositionColumnInTaskRecorder : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
