using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddProbabilityNullable : Migration
    {
    }
}
