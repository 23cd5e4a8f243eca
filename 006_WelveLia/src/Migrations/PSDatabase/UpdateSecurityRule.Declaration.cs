using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace WelveLia.Migrations.PSDatabase
{
    public partial class UpdateSecurityRule : Migration
    {
    }
}
