#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddDashboardUrlToProject : Migration
    {
    }
}
