using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250213080354_AddIsPartOfCompositePkDatasetField")]
    public partial class AddIsPartOfCompositePkDatasetField : Migration
    {
    }
}
