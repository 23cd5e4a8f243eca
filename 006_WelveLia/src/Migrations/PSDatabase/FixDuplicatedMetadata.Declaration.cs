using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class FixDuplicatedMetadata : Migration
    {
    }
}
