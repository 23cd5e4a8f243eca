using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230802133927_10478AddE2EProcessStepPropertiesStatusTable")]
    /// <inheritdoc />
    public partial class _10478AddE2EProcessStepPropertiesStatusTable : Migration
    {
    }
}
