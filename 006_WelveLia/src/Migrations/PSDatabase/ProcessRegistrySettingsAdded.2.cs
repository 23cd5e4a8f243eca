using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250805053253_ProcessRegistrySettingsAdded")]
public partial class ProcessRegistrySettingsAdded : Migration { }
