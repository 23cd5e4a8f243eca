using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase {
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20230905100018_AddedFKtoProject")]
    public partial class AddedFKtoProject : Microsoft.EntityFrameworkCore.Migrations.Migration {
    }
}
