using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using EntityFrameworkCore.Triggered;
namespace WelveLia.Migrations.PSDatabase;
public partial class AddSearchSettingsPerProject : Migration {
}
