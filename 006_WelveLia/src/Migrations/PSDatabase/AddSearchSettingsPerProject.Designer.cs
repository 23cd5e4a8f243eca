using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using EntityFrameworkCore.Triggered;
namespace WelveLia.Migrations.PSDatabase;
[DbContext(typeof(PSDatabaseContext))]
[Migration("20260507140048_AddSearchSettingsPerProject")]
public partial class AddSearchSettingsPerProject : Migration {
}
