namespace WelveLia.Migrations.PSDatabase;


using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20260402190853_AddUniqueChildMapIdIndex")]
public partial class AddUniqueChildMapIdIndex : Migration
{
}
