using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    public partial class MoveOcelConfigFingerprintToIngestionJob : Migration
    {
    }
}
