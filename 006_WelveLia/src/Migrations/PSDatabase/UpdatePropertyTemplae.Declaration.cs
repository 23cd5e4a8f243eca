#pragma warning disable CS8981

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class UpdatePropertyTemplae : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
