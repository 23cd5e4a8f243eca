using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
[Migration("20240115153243_AddAuditForTM")]
public partial class AddAuditForTM : Migration
{
}
