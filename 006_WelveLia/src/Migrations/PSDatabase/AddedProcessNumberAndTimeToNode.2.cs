using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240304065834_AddedProcessNumberAndTimeToNode")]
public partial class AddedProcessNumberAndTimeToNode : Migration
{
}
