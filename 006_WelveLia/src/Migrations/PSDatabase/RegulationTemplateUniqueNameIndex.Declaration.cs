using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

public partial class RegulationTemplateUniqueNameIndex : Migration
{
}
