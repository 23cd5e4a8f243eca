using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250404074048_AddLicensesCreatedOn")]
    /// <summary>
    /// AddLicensesCreatedOn
    /// </summary>
    public partial class AddLicensesCreatedOn : Migration
    {
    }
}
