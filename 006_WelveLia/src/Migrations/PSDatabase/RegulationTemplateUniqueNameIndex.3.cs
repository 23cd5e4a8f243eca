using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PSDatabaseContext))]
[Migration("20260713153124_RegulationTemplateUniqueNameIndex")]
public partial class RegulationTemplateUniqueNameIndex : Migration
{
}
